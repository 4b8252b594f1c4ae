/*
 * Internal byte-backed enum of status tones whose default value is Neutral.
 */
namespace QuasaVik.Client.UI;

internal enum StatusTone : byte { Neutral, Info, Ok, Error }
