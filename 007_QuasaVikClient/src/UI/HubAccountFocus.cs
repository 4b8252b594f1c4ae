/*
 * Byte enum of account focus targets: None, Code, Rename, Password.
 */
using QuasaVik.Client.Audio;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    public enum HubAccountFocus : byte
    {
        None,
        Code,
        Rename,
        Password,
    }
}
