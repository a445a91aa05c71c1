using System.Collections.ObjectModel;
using ValraLor.Client.Models;

namespace ValraLor.Client.ViewModels;

public static class Extension
{
    public static IEnumerable<ClientUser> ORDER(this IEnumerable<ClientUser> r)
    {
        // OrderBy on a bool puts false first, so uid -10000 leads, then 未添加, then 在线, then
        // statuses above 离线; ties keep input order.
        return r.OrderBy(x => x.uid != SystemMessageConstants.SystemUid)
                .ThenBy(x => x.status != ClientUserStatus.未添加)
                .ThenBy(x => x.status != ClientUserStatus.在线)
                .ThenBy(x => x.status <= ClientUserStatus.离线);
    }

    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
            collection.Add(item);
    }
}
