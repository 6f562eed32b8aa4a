/*
 * Holds a PIN and device name that System.Text.Json serializes as "pin" and "deviceName".
 */
using System.Text.Json.Serialization;

namespace Pelritor.App.Services.Connect;

public sealed record PinPairRequest(
    [property: JsonPropertyName("pin")] string Pin,
    [property: JsonPropertyName("deviceName")] string DeviceName);
