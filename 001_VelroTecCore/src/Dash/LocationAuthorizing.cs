/*
 * Abstracts location permission: its current status, a change callback, a request for access, and
 * opening system settings.
 */
using System;

namespace VelroTec.Core.Dash;

public enum LocationAuthorization { NotDetermined, Denied, Authorized }

public interface ILocationAuthorizing
{
    LocationAuthorization Status { get; }
    Action? OnChange { get; set; }
    void RequestAuthorization();
    void OpenSystemSettings();
}
