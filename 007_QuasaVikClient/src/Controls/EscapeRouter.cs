namespace QuasaVik.Client.Controls
{
    /// <summary>
    /// The single Esc policy, with sub-page precedence: an open pause sub-page closes
    /// first, so one Escape backs out one level; a page press reaches
    /// no lower ActionMap by construction, so the router is the sole
    /// owner of the escape key in every reachable state.
    /// </summary>
    public static class EscapeRouter
    {
        public static EscapeAction Route(
            bool subPageOpen,
            bool inventoryOpen,
            bool pauseOpen,
            bool pauseAvailable)
        {
            // A sub-page counts only while the pause menu is open. Inventory takes precedence over
            // closing the pause menu itself.
            if (pauseOpen && subPageOpen)
            {
                return EscapeAction.CloseSubPage;
            }

            if (inventoryOpen)
            {
                return EscapeAction.CloseInventory;
            }

            if (pauseOpen)
            {
                return EscapeAction.ClosePause;
            }

            // The pause menu opens only when nothing is open and pause is allowed. Otherwise
            // Escape does nothing.
            return pauseAvailable ? EscapeAction.OpenPause : EscapeAction.None;
        }
    }
}
