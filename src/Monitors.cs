using System.Runtime.InteropServices;

namespace JumpKeys;

// A monitor, identified by its device interface id, so a saved placement sticks to the screen rather than
// to the slot it was picked in, and can be matched by model on another PC.
sealed record MonitorInfo(Screen Screen, string Id, string Name);

static class Monitors
{
    public static List<MonitorInfo> All()
    {
        var result = new List<MonitorInfo>();
        foreach (var screen in Screen.AllScreens)
        {
            var id = "";
            var name = "";
            // cb has to hold the struct size before every call, which is why it is set again below
            // after each entry.
            var device = new Native.DISPLAY_DEVICE { cb = Marshal.SizeOf<Native.DISPLAY_DEVICE>() };
            for (uint i = 0; Native.EnumDisplayDevices(screen.DeviceName, i, ref device, 1); i++)
            {
                // Takes the first entry with the lowest state bit set.
                if ((device.StateFlags & 1) != 0)
                {
                    id = device.DeviceID;
                    name = device.DeviceString;
                    break;
                }
                device.cb = Marshal.SizeOf<Native.DISPLAY_DEVICE>();
            }
            // Falls back to the screen's device name, so Id is never empty.
            if (id.Length == 0)
                id = screen.DeviceName;
            result.Add(new MonitorInfo(screen, id, name));
        }
        return result;
    }

    /// <summary>
    /// Second '#'-separated part, and only when there are at least three parts; "A#B#C" gives "B",
    /// "A#B" gives "".
    /// </summary>
    public static string Model(string id)
    {
        var parts = id.Split('#');
        return parts.Length > 2 ? parts[1] : "";
    }

    /// <summary>The screen with that id, failing that one with the same model string. Null if neither is present.</summary>
    public static MonitorInfo? Find(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        var all = All();
        // When several screens share a model, the first one in Screen.AllScreens order is used.
        var exact = all.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;
        var model = Model(id);
        return model.Length > 0
            ? all.FirstOrDefault(m => string.Equals(Model(m.Id), model, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    public static string Describe(MonitorInfo m)
    {
        var b = m.Screen.Bounds;
        var model = Model(m.Id);
        // Example: "Primary - 1920x1080 at 0,0 - B"; the model part is left off when it is empty.
        return (m.Screen.Primary ? "Primary - " : "") + b.Width + "x" + b.Height + " at " + b.Left + "," + b.Top +
               (model.Length > 0 ? " - " + model : "");
    }
}
