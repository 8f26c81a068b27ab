// Stand-in for the AV engine's device list, which can't be had here: the devices are those named
// by a setting, "id=name" pairs separated by ';' (for example "1=Room camera;2=Patient camera").
using System.Collections.Generic;
using System.Linq;

namespace avs
{
    public static class Devices
    {
        public static List<Camera> FromSetting(string setting)
        {
            return (setting ?? string.Empty)
                .Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(device => device.Split(new[] { '=' }, 2))
                .Select(pair => new Camera(int.Parse(pair[0].Trim()), pair.Length > 1 ? pair[1].Trim() : pair[0].Trim()))
                .ToList();
        }
    }
}
