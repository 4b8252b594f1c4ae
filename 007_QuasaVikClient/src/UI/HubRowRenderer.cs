/*
 * Rebuilds a list element's rows from HubRowModel data, and skips the rebuild when a text
 * signature of the rows matches the one stored on the list. Fill computes that signature, stores
 * it in the list's userData and clears the list, or a ScrollView's content container. It then adds
 * either an empty-message label or one row per model from CreateRow. Each row gets name and detail
 * text, an online class and one button per action, whose click passes that row's model and action
 * to onAction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    // Shared row/list renderer for the hub panels. Rows use the template's "friend-row"
    // element when a template is given and fall back to runtime elements otherwise.
    internal static class HubRowRenderer
    {
        private const string RowClass = "hub-row";
        private const string RowOnlineClass = "hub-row--online";
        private const string ButtonClass = "hub-row__button";
        private const string EmptyClass = "hub-list__empty";

        public static void Fill(
            VisualElement list,
            List<HubRowModel> rows,
            VisualTreeAsset template,
            Action<HubRowModel, HubRowAction> onAction,
            string emptyText = null)
        {
            // A missing list element makes the call do nothing.
            if (list == null)
            {
                return;
            }

            // rows must not be null, since both Signature and the Count check read it.
            string signature = Signature(rows, emptyText);
            // userData serves as the cache. On a match, the existing elements stay in place,
            // including buttons bound to the models from the earlier call.
            if (list.userData is string previous && previous == signature)
            {
                return;
            }

            list.userData = signature;

            // A ScrollView's children must go into its content container rather than the
            // ScrollView itself.
            VisualElement parent = list is ScrollView scroll ? scroll.contentContainer : list;
            parent.Clear();

            if (rows.Count == 0)
            {
                // An empty list with no message is left blank.
                if (!string.IsNullOrEmpty(emptyText))
                {
                    var empty = new Label(emptyText);
                    empty.AddToClassList(EmptyClass);
                    parent.Add(empty);
                }

                return;
            }

            foreach (var model in rows)
            {
                parent.Add(CreateRow(model, template, onAction));
            }
        }

        private static string Signature(List<HubRowModel> rows, string emptyText)
        {
            // The key starts with the empty text, then adds one line per row in the form
            // kind|id|name|detail|0-or-1|, followed by the action numbers with commas. Only these
            // fields decide whether a rebuild happens.
            var builder = new StringBuilder(emptyText ?? string.Empty);
            foreach (var model in rows)
            {
                builder.Append('\n')
                    .Append((int)model.Kind).Append('|')
                    .Append(model.Id.ToString("N")).Append('|')
                    .Append(model.Name).Append('|')
                    .Append(model.Detail).Append('|')
                    .Append(model.Online ? '1' : '0').Append('|');
                foreach (var action in model.Actions)
                {
                    builder.Append((int)action).Append(',');
                }
            }

            return builder.ToString();
        }

        private static VisualElement CreateRow(HubRowModel model, VisualTreeAsset template, Action<HubRowModel, HubRowAction> onAction)
        {
            VisualElement row = null;
            if (template != null)
            {
                // Each row gets its own template instance.
                TemplateContainer container = template.Instantiate();
                // If the template has no "friend-row" element, the whole container serves as the
                // row.
                row = container.Q<VisualElement>("friend-row") ?? container;
            }

            if (row == null)
            {
                // Builds the same element names the template uses, so the name, detail and actions
                // queries below work on either path.
                row = new VisualElement { name = "friend-row" };
                row.AddToClassList(RowClass);

                var presence = new VisualElement { name = "friend-row-presence" };
                presence.AddToClassList("hub-row__presence");

                var text = new VisualElement();
                text.AddToClassList("hub-row__text");

                var name = new Label { name = "friend-row-name" };
                name.AddToClassList("hub-row__name");
                var detail = new Label { name = "friend-row-detail" };
                detail.AddToClassList("hub-row__detail");
                text.Add(name);
                text.Add(detail);

                var actions = new VisualElement { name = "friend-row-actions" };
                actions.AddToClassList("hub-row__actions");

                row.Add(presence);
                row.Add(text);
                row.Add(actions);
            }

            row.EnableInClassList(RowOnlineClass, model.Online);

            UiElements.SetText(row.Q<Label>("friend-row-name"), model.Name);
            UiElements.SetText(row.Q<Label>("friend-row-detail"), model.Detail);

            // Without an actions container, the buttons go directly onto the row.
            VisualElement actionHost = row.Q<VisualElement>("friend-row-actions") ?? row;
            foreach (var action in model.Actions)
            {
                var captured = action;
                // The closure captures this row's model and action, so each button reports its own
                // pair; with a null onAction, a click does nothing.
                var button = new Button(() => onAction?.Invoke(model, captured))
                {
                    text = HubFriendsPanel.ActionText(action)
                };
                button.AddToClassList("gq-button");
                button.AddToClassList(ButtonClass);
                actionHost.Add(button);
            }

            return row;
        }
    }
}
