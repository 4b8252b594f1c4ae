/*
 * Defines a byte-backed enum of notice dismissal modes whose default value is None.
 */
namespace QuasaVik.Client.UI;

public enum NoticeDismiss : byte { None, Session, Persistent }
