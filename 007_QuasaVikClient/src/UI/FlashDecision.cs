/*
 * Byte enum of three outcomes: Flash, or skip when focused or bot.
 */
using QuasaVik.Online;
using UnityEngine;

namespace QuasaVik.Client.UI
{
    public enum FlashDecision : byte
    {
        Flash,
        SkipFocused,
        SkipBot,
    }
}
