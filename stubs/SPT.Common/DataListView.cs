// Stand-in for SPT.Common.DataListView, a control of the maker's own library, which can't be had
// here. CommTunnelSrv only declares a field of this type and uses none of its members.
namespace SPT.Common
{
    public class DataListView
    {
    }
}
