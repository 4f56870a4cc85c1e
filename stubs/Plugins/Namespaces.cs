// Stand-in for vendor namespaces the game imports but takes nothing from.
namespace Zenmetor.Http { }
namespace Zenmetor.Messaging { }
namespace Zenmetor.Messaging.GluonServices { }
namespace Zenmetor.Compression { }
namespace Zenmetor.TapjoyAgent { }
namespace Zenmetor.AdColonyAgent { }
