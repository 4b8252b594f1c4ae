/*
 * Renders the Hub news card list and a single article view into UI Toolkit elements looked up by
 * name under the given root, and downloads the article's images. Callers invoke Render repeatedly
 * with the current summary, the open article (or null) and the slug of an article still loading;
 * cards and article are rebuilt only when a string signature of their inputs changes. Card clicks
 * and the close button only call back through the delegates passed to the constructor. Image
 * downloads run asynchronously and carry a generation number; ClearImages bumps it, aborts pending
 * requests and destroys downloaded textures, so loads begun for an older body stop without
 * touching it. Dispose unhooks the close button and clears images the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Runtime owner for the Hub news card list, transient loading/error state, and the single
    /// Hub-local article view.
    /// </summary>
    public sealed class HubNewsPanel : IDisposable
    {
        /// <summary>
        /// Origin used when no absolute backend URL is known; image paths are resolved against it.
        /// </summary>
        public const string DefaultWebOrigin = "https://www.game.example";
        /// <summary>
        /// Port given to the web origin when the backend host has neither the "api." nor the
        /// "api-staging." prefix, e.g. a local host.
        /// </summary>
        public const int DevWebPort = 5081;

        private readonly VisualElement m_List;
        private readonly Label m_Empty;
        private readonly VisualElement m_Article;
        private readonly Label m_ArticleTitle;
        private readonly Label m_ArticleMeta;
        private readonly VisualElement m_ArticleBody;
        private readonly Label m_ArticleStatus;
        private readonly Button m_Close;
        private readonly Action<string> m_Open;
        private readonly Action m_CloseArticle;
        /// <summary>
        /// Signature of the cards last drawn; it starts null, so the first Render always builds the
        /// list.
        /// </summary>
        private string m_CardsSignature;
        /// <summary>
        /// Signature of the article currently drawn in the body, or null when none is drawn; it
        /// lets an unchanged article skip its rebuild and a vanished article be cleared only once.
        /// </summary>
        private string m_ArticleSignature;
        /// <summary>
        /// Bumped by every ClearImages; each LoadImage captures the value it started with and gives
        /// up once the two differ.
        /// </summary>
        private int m_ImageGeneration;
        /// <summary>
        /// Image requests still in flight, kept so ClearImages can abort them.
        /// </summary>
        private readonly List<UnityWebRequest> m_Requests = new List<UnityWebRequest>();
        /// <summary>
        /// Textures downloaded for the current body; ClearImages destroys them when the body is
        /// rebuilt, cleared or the panel disposed.
        /// </summary>
        private readonly List<Texture2D> m_Textures = new List<Texture2D>();

        public HubNewsPanel(VisualElement root, Action<string> open, Action closeArticle)
        {
            m_List = UiElements.Require<VisualElement>(root, "hub-news-list", nameof(HubNewsPanel));
            m_Empty = UiElements.Require<Label>(root, "hub-news-empty", nameof(HubNewsPanel));
            m_Article = UiElements.Require<VisualElement>(root, "hub-news-article", nameof(HubNewsPanel));
            m_ArticleTitle = UiElements.Require<Label>(root, "hub-news-article-title", nameof(HubNewsPanel));
            m_ArticleMeta = UiElements.Require<Label>(root, "hub-news-article-meta", nameof(HubNewsPanel));
            m_ArticleBody = UiElements.Require<VisualElement>(root, "hub-news-article-body", nameof(HubNewsPanel));
            m_ArticleStatus = UiElements.Require<Label>(root, "hub-news-article-status", nameof(HubNewsPanel));
            m_Close = UiElements.Require<Button>(root, "hub-news-article-close", nameof(HubNewsPanel));
            m_Open = open;
            m_CloseArticle = closeArticle;
            if (m_Close != null)
            {
                m_Close.clicked += OnClose;
            }
        }

        /// <summary>
        /// A null summary or news list yields no cards and shows the empty label. A non-empty
        /// loadingSlug disables every card and, while the article is still null, shows the loading
        /// status in the article view.
        /// </summary>
        public void Render(HubSummary summary, NewsArticle article, string loadingSlug)
        {
            RenderCards(BuildCards(summary?.News), loadingSlug);
            RenderArticle(article, loadingSlug);
        }

        /// <summary>
        /// Because ClearImages bumps the generation, loads still waiting after Dispose abort
        /// instead of writing into the panel.
        /// </summary>
        public void Dispose()
        {
            if (m_Close != null)
            {
                m_Close.clicked -= OnClose;
            }
            ClearImages();
        }

        private void RenderCards(List<NewsCardModel> cards, string loadingSlug)
        {
            // The loading slug is part of the signature so the cards are rebuilt when loading
            // starts or ends, updating their enabled state; e.g. the same three cards with
            // loadingSlug going from "a" to empty produce a new signature.
            string signature = string.Join("\n", cards.ConvertAll(card => card.Signature)) + "|" + loadingSlug;
            if (signature == m_CardsSignature)
            {
                return;
            }
            m_CardsSignature = signature;

            m_List?.Clear();
            UiElements.SetVisible(m_Empty, cards.Count == 0);
            foreach (NewsCardModel model in cards)
            {
                var captured = model;
                var button = new Button(() => m_Open?.Invoke(captured.Slug));
                button.AddToClassList("hub-news-card");
                // Every card is disabled while any article is loading, not only the one being
                // loaded.
                button.SetEnabled(string.IsNullOrEmpty(loadingSlug));

                var top = new VisualElement();
                top.AddToClassList("hub-news-card__top");
                top.Add(UiElements.CreateLabel(model.Pinned ? "PINNED" : "NEWS", "hub-news-card__kind"));
                top.Add(UiElements.CreateLabel(model.Published, "hub-news-card__date"));
                button.Add(top);
                button.Add(UiElements.CreateLabel(model.Title, "hub-news-card__title"));
                button.Add(UiElements.CreateLabel(model.Summary, "hub-news-card__summary"));
                m_List?.Add(button);
            }
        }

        private void RenderArticle(NewsArticle article, string loadingSlug)
        {
            // Loading counts only while no article has arrived; once the article is passed it is
            // shown even if loadingSlug is still set.
            bool loading = !string.IsNullOrEmpty(loadingSlug) && article == null;
            UiElements.SetVisible(m_Article, article != null || loading);
            UiElements.SetVisible(m_ArticleStatus, loading);
            UiElements.SetText(m_ArticleStatus, loading ? "Loading article..." : string.Empty);
            if (article == null)
            {
                // While loading, the previous body stays under the status label; when nothing is
                // loading it is cleared once, and the null signature keeps later calls from
                // calling ClearImages again every frame.
                if (!loading && m_ArticleSignature != null)
                {
                    m_ArticleSignature = null;
                    m_ArticleBody?.Clear();
                    ClearImages();
                }
                return;
            }

            // An identical article returns here, which keeps images already shown and requests
            // still in flight.
            string signature = ArticleSignature(article);
            if (signature == m_ArticleSignature)
            {
                return;
            }
            m_ArticleSignature = signature;

            UiElements.SetText(m_ArticleTitle, article.Title ?? string.Empty);
            UiElements.SetText(m_ArticleMeta, PublishedText(article.PublishedAt) + (article.Pinned ? " · PINNED" : string.Empty));
            m_ArticleBody?.Clear();
            // Clearing before adding blocks bumps the generation, so loads for the old body stop
            // and AddImage hands the new value to the new loads.
            ClearImages();
            foreach (NewsBlockModel block in BuildArticleBlocks(article))
            {
                // Image blocks become frames; "h2" becomes a heading, "li" a list item with a
                // bullet prefix, and any other kept type a paragraph.
                if (block.Type == "img")
                {
                    AddImage(block.Path);
                    continue;
                }
                var label = UiElements.CreateLabel(
                    block.Type == "li" ? "• " + block.Text : block.Text,
                    block.Type == "h2"
                        ? "hub-news-article__heading"
                        : block.Type == "li" ? "hub-news-article__list-item" : "hub-news-article__paragraph");
                m_ArticleBody?.Add(label);
            }
        }

        /// <summary>
        /// The path is checked again through NewsImageUri; an invalid path, or a missing body
        /// element, silently drops the image block.
        /// </summary>
        private void AddImage(string path)
        {
            Uri uri = NewsImageUri(path);
            if (uri == null || m_ArticleBody == null)
            {
                return;
            }
            var frame = new VisualElement();
            frame.AddToClassList("hub-news-article__image-frame");
            var image = new Image { scaleMode = ScaleMode.ScaleAndCrop };
            image.AddToClassList("hub-news-article__image");
            Label status = UiElements.CreateLabel("Loading image...", "hub-news-article__image-status");
            frame.Add(image);
            frame.Add(status);
            m_ArticleBody.Add(frame);
            // Not awaited: the load continues in the background with the generation current at
            // this moment.
            LoadImage(image, status, uri, m_ImageGeneration);
        }

        /// <summary>
        /// Async void, so every exception is caught inside. The loop yields each frame until the
        /// request finishes or the generation changes; with redirectLimit 0 a redirect response is
        /// not followed. The using declaration disposes the request when the method exits, after
        /// the finally block has removed it from the list.
        /// </summary>
        private async void LoadImage(Image image, Label status, Uri uri, int generation)
        {
            using UnityWebRequest request = UnityWebRequestTexture.GetTexture(uri.AbsoluteUri, true);
            request.redirectLimit = 0;
            m_Requests.Add(request);
            try
            {
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone && generation == m_ImageGeneration)
                {
                    await Task.Yield();
                }
                // A changed generation means this image and label belong to a cleared body, so the
                // request is aborted and nothing is written to them.
                if (generation != m_ImageGeneration)
                {
                    request.Abort();
                    return;
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    UiElements.SetText(status, "Image unavailable");
                    return;
                }
                Texture2D texture = DownloadHandlerTexture.GetContent(request);
                if (texture == null)
                {
                    UiElements.SetText(status, "Image unavailable");
                    return;
                }
                // Recorded so ClearImages destroys the texture together with the body it was shown
                // in.
                m_Textures.Add(texture);
                image.image = texture;
                UiElements.SetVisible(status, false);
            }
            catch (Exception)
            {
                // Errors from an outdated load are ignored so they don't write to a replaced body.
                if (generation == m_ImageGeneration)
                {
                    UiElements.SetText(status, "Image unavailable");
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns above, so the list never
                // keeps finished requests.
                m_Requests.Remove(request);
            }
        }

        private void ClearImages()
        {
            // The bump comes first so that waiting loads see the new value after their next yield
            // and stop; the requests are aborted from a snapshot array.
            m_ImageGeneration++;
            UnityWebRequest[] requests = m_Requests.ToArray();
            foreach (UnityWebRequest request in requests)
            {
                request?.Abort();
            }
            m_Requests.Clear();
            foreach (Texture2D texture in m_Textures)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            m_Textures.Clear();
        }

        private void OnClose()
        {
            m_CloseArticle?.Invoke();
        }

        /// <summary>
        /// At most five cards are returned, and only accepted cards count toward that cap: entries
        /// that are null, have a slug rejected by OnlineSession.IsNewsSlug or have a blank title
        /// are skipped without taking a slot. E.g. seven entries with the second invalid give
        /// entries 1 and 3 to 6. Title and summary are trimmed, and a null summary becomes empty.
        /// </summary>
        public static List<NewsCardModel> BuildCards(IReadOnlyList<NewsCard> source)
        {
            var cards = new List<NewsCardModel>();
            if (source == null)
            {
                return cards;
            }
            foreach (NewsCard card in source)
            {
                if (cards.Count == 5)
                {
                    break;
                }
                if (card != null && OnlineSession.IsNewsSlug(card.Slug) && !string.IsNullOrWhiteSpace(card.Title))
                {
                    cards.Add(new NewsCardModel(card.Slug, card.Title.Trim(), (card.Summary ?? string.Empty).Trim(),
                        PublishedText(card.PublishedAt), card.Pinned));
                }
            }
            return cards;
        }

        /// <summary>
        /// Types are matched by exact, case-sensitive string. Image blocks are kept only with a
        /// valid news image path; "p", "h2" and "li" blocks only with non-blank text, which is
        /// trimmed; null blocks and every other type are dropped. A null article or block list
        /// gives an empty list.
        /// </summary>
        public static List<NewsBlockModel> BuildArticleBlocks(NewsArticle article)
        {
            var blocks = new List<NewsBlockModel>();
            if (article?.Blocks == null)
            {
                return blocks;
            }
            foreach (NewsBlock block in article.Blocks)
            {
                if (block == null)
                {
                    continue;
                }
                if (block.Type == "img")
                {
                    if (IsNewsImagePath(block.Path))
                    {
                        // Never construct a Uri or request while building the display model; actual
                        // loading happens only inside RenderArticle.
                        blocks.Add(new NewsBlockModel(block.Type, null, block.Path));
                    }
                    continue;
                }
                if ((block.Type == "p" || block.Type == "h2" || block.Type == "li") && !string.IsNullOrWhiteSpace(block.Text))
                {
                    blocks.Add(new NewsBlockModel(block.Type, block.Text.Trim(), null));
                }
            }
            return blocks;
        }

        /// <summary>
        /// Accepts only paths under "/media/news/" with something after that prefix, no "..", and
        /// every character in A-Z, a-z, 0-9, '/', '.', '_' or '-'. E.g. "/media/news/a.png" passes;
        /// "/media/news/" and "/media/news/a b.png" (space) fail.
        /// </summary>
        public static bool IsNewsImagePath(string path)
        {
            if (string.IsNullOrEmpty(path)
                || !path.StartsWith("/media/news/", StringComparison.Ordinal)
                || path.Length == "/media/news/".Length
                || path.Contains("..")
                || path.Contains("\\")
                || path.Contains("?")
                || path.Contains("#"))
            {
                return false;
            }
            foreach (char c in path)
            {
                bool allowed = c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
                               or '/' or '.' or '_' or '-';
                if (!allowed)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the current session's backend URL; with no session instance the default origin is
        /// used.
        /// </summary>
        public static Uri NewsImageUri(string path)
        {
            return NewsImageUri(path, OnlineSession.Instance?.BackendUrl);
        }

        public static Uri NewsImageUri(string path, Uri backendUrl)
        {
            // The path is absolute, so resolving it against the origin replaces any path on the
            // origin and keeps scheme, host and port.
            return IsNewsImagePath(path) ? new Uri(WebOriginFor(backendUrl), path) : null;
        }

        public static Uri WebOriginFor(Uri backendUrl)
        {
            if (backendUrl == null || !backendUrl.IsAbsoluteUri)
            {
                return new Uri(DefaultWebOrigin);
            }
            string host = backendUrl.Host.ToLowerInvariant();
            string webHost = host.StartsWith("api-staging.", StringComparison.Ordinal)
                ? "staging." + host.Substring("api-staging.".Length)
                : host.StartsWith("api.", StringComparison.Ordinal) ? host.Substring("api.".Length) : null;
            var builder = webHost == null
                ? new UriBuilder(backendUrl.Scheme, backendUrl.Host, DevWebPort)
                : new UriBuilder(backendUrl.Scheme, webHost);
            return builder.Uri;
        }

        private static string PublishedText(DateTime value)
        {
            // Three-letter month, unpadded day and four-digit year, upper-cased and formatted with
            // the invariant culture, so the text doesn't depend on the device locale; the value is
            // not converted between time zones.
            return value.ToString("MMM d, yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        private static string ArticleSignature(NewsArticle article)
        {
            // Covers slug, title, publish time and every non-null block, so a change to any
            // block's type, text or path triggers a full rebuild.
            List<string> parts = new List<string> { article.Slug, article.Title, article.PublishedAt.Ticks.ToString() };
            if (article.Blocks != null)
            {
                foreach (NewsBlock block in article.Blocks)
                {
                    if (block != null)
                    {
                        parts.Add(block.Type + "|" + block.Text + "|" + block.Path);
                    }
                }
            }
            return string.Join("\n", parts);
        }

        public sealed class NewsCardModel
        {
            public NewsCardModel(string slug, string title, string summary, string published, bool pinned)
            {
                Slug = slug; Title = title; Summary = summary; Published = published; Pinned = pinned;
            }
            public string Slug { get; }
            public string Title { get; }
            public string Summary { get; }
            public string Published { get; }
            public bool Pinned { get; }
            /// <summary>
            /// Compared by RenderCards to decide whether the list needs rebuilding.
            /// </summary>
            internal string Signature => Slug + "|" + Title + "|" + Summary + "|" + Published + "|" + Pinned;
        }

        public sealed class NewsBlockModel
        {
            public NewsBlockModel(string type, string text, string path)
            {
                Type = type; Text = text; Path = path;
            }
            public string Type { get; }
            public string Text { get; }
            public string Path { get; }
        }
    }
}
