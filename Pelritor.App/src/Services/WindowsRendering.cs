/*
 * Turns the PELRITOR_RENDERING value into Avalonia Win32 platform options, and after startup reports
 * which backend and composition mode are actually in use. Choose picks the effective value: an
 * ARM64 machine with nothing set gets "gpu". Options maps that value to rendering and composition
 * mode lists, and can add an adapter selection callback. Describe reads the live services back
 * through AvaloniaLocator by reflection and names them by their type names with RenderingName and
 * CompositionName.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Win32;

namespace Pelritor.App.Services;

// On ARM64 the GPU choice is the default unless PELRITOR_RENDERING overrides it.
internal static class WindowsRendering
{
    public const string Variable = "PELRITOR_RENDERING";

    public static readonly IReadOnlyList<string> Choices =
        ["dcomp", "redirection", "software", "gpu", "vulkan", "wgl"];

    /// <summary>
    /// A null, blank or whitespace-only value, or "auto" in any case with surrounding spaces, means
    /// no choice and returns null. Anything else comes back trimmed and lowercased, even if it is
    /// not in Choices, so " Vulkan " gives "vulkan".
    /// </summary>
    public static string? Normalize(string? value)
    {
        var text = value?.Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(text) || text == "auto" ? null : text;
    }

    /// <summary>
    /// A non-blank value always wins, so "auto" on ARM64 still yields null rather than "gpu". Only
    /// a missing or blank value on ARM64 defaults to "gpu".
    /// </summary>
    public static string? Choose(string? value, Architecture architecture)
    {
        if (!string.IsNullOrWhiteSpace(value) || architecture != Architecture.Arm64)
            return Normalize(value);

        return "gpu";
    }

    public static Win32PlatformOptions Options(string? choice, Action<string>? adapters)
    {
        var options = new Win32PlatformOptions();
        // The lists are in fallback order, so dcomp falls back to a redirection surface and vulkan
        // and wgl fall back to software. "gpu" and unknown values set no lists and keep Avalonia's
        // defaults.
        switch (choice)
        {
            case "dcomp":
                options.CompositionMode =
                [
                    Win32CompositionMode.DirectComposition, Win32CompositionMode.RedirectionSurface
                ];
                break;
            case "redirection":
                options.CompositionMode = [Win32CompositionMode.RedirectionSurface];
                break;
            case "software":
                options.RenderingMode = [Win32RenderingMode.Software];
                break;
            case "vulkan":
                options.RenderingMode = [Win32RenderingMode.Vulkan, Win32RenderingMode.Software];
                break;
            case "wgl":
                options.RenderingMode = [Win32RenderingMode.Wgl, Win32RenderingMode.Software];
                break;
        }

        var gpu = choice == "gpu";
        // With "gpu" the callback is installed on any architecture and picks a hardware adapter.
        // Otherwise it is installed only when a reporter is given and the process is not ARM64,
        // and it just reports the adapters while keeping index 0.
        if (gpu || (adapters != null
                    && RuntimeInformation.ProcessArchitecture != Architecture.Arm64))
        {
            options.GraphicsAdapterSelectionCallback = list =>
            {
                var names = list.Select(adapter => adapter.Description).ToList();
                var used = gpu ? Hardware(names) : 0;
                adapters?.Invoke(DescribeAdapters(names, used));
                return used;
            };
        }

        return options;
    }

    /// <summary>
    /// Returns the first adapter whose description is non-null and does not contain "basic render",
    /// ignoring case; a null name never counts. For example, ["Basic Render Driver", "Adapter A"]
    /// gives 1, and if no adapter qualifies the result is 0.
    /// </summary>
    public static int Hardware(IReadOnlyList<string?> names)
    {
        for (var i = 0; i < names.Count; i++)
            if (!(names[i]?.Contains("basic render", StringComparison.OrdinalIgnoreCase) ?? true))
                return i;
        return 0;
    }

    /// <summary>
    /// For example, names ["A", null] with used 1 give "[0] A, [1] (no name) (used)", and an empty
    /// list gives "none".
    /// </summary>
    public static string DescribeAdapters(IReadOnlyList<string?> names, int used)
    {
        return names.Count == 0
            ? "none"
            : string.Join(", ", names.Select(
                (name, i) => $"[{i}] {name ?? "(no name)"}{(i == used ? " (used)" : "")}"));
    }

    public static string Describe(string? variable)
        => Describe(variable, RuntimeInformation.ProcessArchitecture);

    public static string Describe(string? variable, Architecture architecture)
    {
        // The architecture only changes the wording of the requested setting; the reported backend
        // comes from Avalonia's registered services.
        var asked = Asked(variable, architecture);
        var locator = Locator();
        if (locator is null)
        {
            return $"Rendering: unknown, Avalonia's services can't be read ({asked})";
        }

        var graphics = locator(typeof(IPlatformGraphics));
        // The surface factory interface is found by name. If it cannot be found, the composition
        // is reported as unknown rather than as a redirection surface.
        var recognized = Type.GetType("Avalonia.Win32.IWindowsSurfaceFactory, Avalonia.Win32", false);
        var factory = recognized is null ? null : locator(recognized);
        // When no platform graphics is registered, the factory is treated as absent, so the result
        // reads "Software with RedirectionSurface".
        return $"Rendering: {RenderingName(graphics?.GetType().Name)}" +
               $" with {CompositionName(graphics is null ? null : factory?.GetType().Name, recognized is not null)}" +
               $" ({asked})";
    }

    private static string Asked(string? variable, Architecture architecture)
    {
        var normalized = Normalize(variable);
        if (normalized is null)
        {
            // If the variable is unset on ARM64, this reads "PELRITOR_RENDERING not set, gpu on
            // ARM64"; elsewhere it reads just "PELRITOR_RENDERING not set". An explicit "auto" reads
            // "PELRITOR_RENDERING=auto".
            return string.IsNullOrWhiteSpace(variable)
                ? "PELRITOR_RENDERING not set" + (Choose(variable, architecture) is { } value
                    ? $", {value} on ARM64" : "")
                : "PELRITOR_RENDERING=auto";
        }

        // A value outside Choices still reaches here normalized, but Options' switch ignores it,
        // so the text marks it as ignored.
        return Choices.Contains(normalized)
            ? $"PELRITOR_RENDERING={normalized}"
            : $"PELRITOR_RENDERING={normalized} is unknown and ignored";
    }

    // AvaloniaLocator is not public, so its current instance and its
    // GetService method are read by reflection.
    private static Func<Type, object?>? Locator()
    {
        try
        {
            var avalonia = typeof(AvaloniaObject).Assembly;
            var current = avalonia.GetType("Avalonia.AvaloniaLocator")?.GetProperty("Current")?.GetValue(null);
            var getService = current?.GetType().GetMethod("GetService", [typeof(Type)]);
            // The delegate calls GetService on the captured instance each time it runs. Failures
            // while finding the members return null, which makes Describe report "unknown".
            return getService is null
                ? null
                : type => getService.Invoke(current, [type]);
        }
        catch (Exception ex) when (ex is TargetInvocationException or MemberAccessException)
        {
            return null;
        }
    }

    // The backend types are not public, so they are recognized by their type names.
    public static string RenderingName(string? graphicsType) => graphicsType switch
    {
        "D3D11AngleWin32PlatformGraphics" => "AngleEgl",
        "D3D9AngleWin32PlatformGraphics" => "AngleEgl (Direct3D 9)",
        "WglPlatformOpenGlInterface" => "Wgl",
        null => "Software",
        _ when graphicsType.Contains("Vulkan", StringComparison.Ordinal) => "Vulkan",
        _ => graphicsType
    };

    // `lookedUp` tells an absent factory (a redirection surface) apart from
    // one whose type could not be looked up.
    public static string CompositionName(string? factoryType, bool lookedUp = true) => factoryType switch
    {
        _ when !lookedUp => "an unknown composition mode",
        null => "RedirectionSurface",
        "WinUiCompositorConnection" => "WinUIComposition",
        "DirectCompositionConnection" => "DirectComposition",
        "DxgiConnection" => "LowLatencyDxgiSwapChain",
        _ => factoryType
    };
}
