// Plain empty stand-ins for the vendor's native helper types (GN.Jabra.Native), only so that
// IocContainer's registration compiles; nothing calls them.
namespace GN.Jabra.Native
{
    public interface INative { }
}

namespace GN.Jabra.Native.Windows
{
    public class Native : INative { }
}
