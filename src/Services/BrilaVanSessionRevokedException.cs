/*
 * Carries a reason code for a revoked session and turns it into a message for the user, grouping
 * codes into suspended, expired and device-removed cases with a generic fallback.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BrilaVan.Windows.Models;
using Microsoft.Win32;

namespace BrilaVan.Windows.Services;

public sealed class BrilaVanSessionRevokedException : InvalidOperationException
{
    public string ReasonCode { get; }

    /// <summary>
    /// Matching is exact and case-sensitive, so any unlisted code, including a lowercase variant,
    /// gets the generic activation message.
    /// </summary>
    public string UserMessage => ReasonCode switch
    {
        "LICENSE_DISABLED" or "OPERATOR_SUSPENDED" or "OPERATOR_ARCHIVED" => "Your BrilaVan service has been suspended. Please contact your provider.",
        "OPERATOR_EXPIRED" or "CUSTOMER_EXPIRED" or "LICENSE_EXPIRED" => "Your BrilaVan subscription has expired. Please renew to continue.",
        "DEVICE_SUSPENDED" or "DEVICE_REVOKED" or "DEVICE_REMOVED" or "DEVICE_DELETED" => "This device is no longer authorized by the administrator.",
        _ => "Your activation is no longer authorized. Enter an active code to continue."
    };

    public BrilaVanSessionRevokedException(string reasonCode) : base(reasonCode)
    {
        ReasonCode = reasonCode;
    }
}
