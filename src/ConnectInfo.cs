/*
 * Immutable record holding the login, server and flight fields for one connection.
 */
namespace QuavaZo;

public sealed record ConnectInfo(string Callsign, string Cid, string Password,
    string RealName, string Server, int Port, bool Observer,
    string Aircraft, string Dep, string Dest, string CruiseAlt);
