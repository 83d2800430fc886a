using System.Net;

namespace BrilaVan.Windows.Services;

// SKELETON (issue "Casting")
public sealed record LanCastDevice(string Name, IPAddress Address);
