using System;
using System.Collections.Generic;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// One line of the page's person lists, described without any UIElements type
    /// so a test can say what a row shows without building the panel.
    /// </summary>
    public sealed class HubRowModel
    {
        /// <summary>Creates a row.</summary>
        public HubRowModel(
            HubRowKind kind,
            Guid id,
            Guid accountId,
            string name,
            string detail,
            bool online,
            IReadOnlyList<HubRowAction> actions)
        {
            Kind = kind;
            Id = id;
            AccountId = accountId;
            // Null text is stored as empty, so a row's name and detail are never null. Null
            // actions likewise become an empty list.
            Name = name ?? string.Empty;
            Detail = detail ?? string.Empty;
            Online = online;
            Actions = actions ?? Array.Empty<HubRowAction>();
        }

        /// <summary>What this row stands for.</summary>
        public HubRowKind Kind { get; }

        /// <summary>The row's own identifier.</summary>
        public Guid Id { get; }

        /// <summary>The account behind the row.</summary>
        public Guid AccountId { get; }

        /// <summary>The name; empty when none was given.</summary>
        public string Name { get; }

        /// <summary>The line beneath the name; empty when none was given.</summary>
        public string Detail { get; }

        /// <summary>Whether the account is online.</summary>
        public bool Online { get; }

        /// <summary>The row's buttons, in the order they are shown.</summary>
        public IReadOnlyList<HubRowAction> Actions { get; }
    }
}
