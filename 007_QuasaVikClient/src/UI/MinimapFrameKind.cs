/*
 * Byte enum of minimap frame kinds: None, Layout, Zone.
 */
using UnityEngine;

namespace QuasaVik.Client.UI
{
    public enum MinimapFrameKind : byte
    {
        None,
        Layout,
        Zone,
    }
}
