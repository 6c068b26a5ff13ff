/*
 * Declares the client kinds, with None for no client, and four connection states.
 */
namespace iqToolPro.Services;

public enum ClientKind { None, SmiG06, Legacy }
public enum ConnectionState { Disconnected, Connecting, Connected, Error }
