/*
 * Defines a byte-backed enum of party slot states, where a zero-initialized slot reads as Empty.
 */
namespace QuasaVik.Client.UI;

public enum PartySlotKind : byte { Empty, Member, Invited, Bot }
