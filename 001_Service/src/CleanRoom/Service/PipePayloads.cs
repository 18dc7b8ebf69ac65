/*
 * Sealed positional records, each bundling the arguments of one request, with value-based equality
 * and init-only properties; several pair a password with the data it accompanies.
 */
namespace CleanRoom.Service;

public sealed record SaveSettingsPayload(
    string Password,
    Core.Models.AppSettings Settings);

public sealed record CreateBindingCodePayload(
    string Password,
    string DeviceId,
    string ServerUrl);

public sealed record GetBindingQrCodePayload(
    string ServerUrl);

public sealed record BindFamilyAccountPayload(
    string Account,
    string Password);

public sealed record TestDeviceLoginPayload(string Secret);

public sealed record SwitchFlexibleModePayload(
    bool Enable,
    bool IsStudy);
