/*
 * Turns scanned devices into grouped list rows and swaps them into a master list and a sorted,
 * change-watched display collection.
 */
using System.Collections.ObjectModel;
using BellaLor.Protocol;

namespace BellaLor.App.ViewModels;

internal static class DeviceRows
{
    public static List<DeviceItemViewModel> Build(IReadOnlyList<ScannedDevice> devices, IReadOnlyDictionary<string, DriverMatch>? byHash)
    {
        var groups=new Dictionary<string,(List<ScannedDevice> Devices,DriverMatch? Match)>(StringComparer.OrdinalIgnoreCase);
        var order=new List<string>();
        foreach(var d in devices)
        {
            // Skip devices with no driver version, no INF path, no no-driver flag and no disabled
            // problem code.
            if(d.DriverVersion.Length==0&&d.InfPath.Length==0&&!d.HasNoDriver&&d.Problem!=ConfigurationManager.CmProbDisabled)continue;
            // The match stays null when there is no hash table or no entry for this hash.
            DriverMatch? match=null;byHash?.TryGetValue(d.Hmd5,out match);
            var key=DeviceItemViewModel.GroupKey(d,match);
            // Keys compare case-insensitively, and a group keeps the match of its first device.
            if(groups.TryGetValue(key,out var g))g.Devices.Add(d);
            else{groups[key]=([d],match);order.Add(key);}
        }
        return order.Select(key=>new DeviceItemViewModel(groups[key].Devices,groups[key].Match)).ToList();
    }

    public static void Replace(List<DeviceItemViewModel> all,ObservableCollection<DeviceItemViewModel> shown,IEnumerable<DeviceItemViewModel> rows,System.ComponentModel.PropertyChangedEventHandler changed)
    {
        // Materialize first, since a lazy sequence built from these lists would see them after
        // they are cleared.
        var rebuilt=rows.ToList();
        // Detach from both old lists so no row keeps the handler or gets it twice.
        foreach(var d in all.Concat(shown))d.PropertyChanged-=changed;
        all.Clear();shown.Clear();
        all.AddRange(rebuilt);
        // The display collection is sorted by ListOrder then Name, while the master list keeps the
        // input order.
        foreach(var d in all.OrderBy(d=>d.ListOrder).ThenBy(d=>d.Name)){d.PropertyChanged+=changed;shown.Add(d);}
    }
}
