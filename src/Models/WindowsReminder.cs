/*
 * Holds one reminder with mutable fields: a default id of 32 hex digits from a new Guid, scope,
 * kind, target, title, start and trigger times, and a fired flag.
 */
using System;
using System.Text.Json.Serialization;

namespace BrilaVan.Windows.Models;

public sealed class WindowsReminder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Scope { get; set; } = "";

    public string Kind { get; set; } = "";

    public string TargetId { get; set; } = "";

    public string Title { get; set; } = "";

    public DateTimeOffset StartsAt { get; set; }

    public DateTimeOffset TriggerAt { get; set; }

    public bool Fired { get; set; }
}
