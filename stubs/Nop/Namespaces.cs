// Stand-in for nopCommerce: namespaces the plug-in imports without using any of their members. nopCommerce has them;
// an empty marker keeps each one present.
namespace Nop.Core.Domain { public static class NamespaceMarker { } }
namespace Nop.Core.Http.Extensions { public static class NamespaceMarker { } }
namespace Nop.Services.Helpers { public static class NamespaceMarker { } }
namespace Nop.Web.Framework.Factories { public static class NamespaceMarker { } }
namespace Nop.Web.Framework.Models.Extensions { public static class NamespaceMarker { } }
namespace Nop.Web.Framework.Mvc { public static class NamespaceMarker { } }
namespace Nop.Web.Infrastructure { public static class NamespaceMarker { } }
