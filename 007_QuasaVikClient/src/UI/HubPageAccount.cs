/*
 * Two byte enums: the purpose of an email code, and the email section's display state.
 */
using QuasaVik.Client.Audio;
using QuasaVik.Online;
using UnityEngine;

namespace QuasaVik.Client.UI
{
    public enum EmailCodePurpose : byte
    {
        Verify,
        Change,
        Restart,
    }

    public enum EmailSectionState : byte
    {
        Summary,
        Editing,
        Code,
    }
}
