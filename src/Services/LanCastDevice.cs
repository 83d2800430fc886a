/*
 * A named LAN cast target identified by its name and IP address.
 */
using System.Net;

namespace BrilaVan.Windows.Services;

public sealed record LanCastDevice(string Name, IPAddress Address);
