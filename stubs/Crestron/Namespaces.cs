// Namespaces that driver files import without using a type from them. An empty namespace does not cross an
// assembly, so each holds one marker type that no driver uses.
namespace Crestron.Logos.SplusLibrary { public static class SplusLibraryNamespace { } }
namespace Crestron.Logos.SplusObjects { public static class SplusObjectsNamespace { } }
namespace Crestron.Logos.SplusObjects.DigitalInputs { public static class DigitalInputsNamespace { } }
namespace Crestron.RAD.Common { public static class CommonNamespace { } }
namespace Crestron.RAD.Common.Attributes.Priority { public static class PriorityNamespace { } }
namespace Crestron.RAD.Common.Attributes.ProgrammingInterface { public static class ProgrammingInterfaceNamespace { } }
namespace Crestron.RAD.Common.Attributes.System { public static class SystemNamespace { } }
namespace Crestron.RAD.Common.Config { public static class ConfigNamespace { } }
namespace Crestron.RAD.Common.Exceptions { public static class ExceptionsNamespace { } }
namespace Crestron.RAD.Common.ExtensionMethods { public static class ExtensionMethodsNamespace { } }
namespace Crestron.RAD.Common.Helpers { public static class HelpersNamespace { } }
namespace Crestron.RAD.Common.Interfaces.AcceptsSharedModuleDisplayPage { public static class AcceptsSharedModuleDisplayPageNamespace { } }
namespace Crestron.RAD.Common.Interfaces.AcceptsSharedModuleStatusDisplayPage { public static class AcceptsSharedModuleStatusDisplayPageNamespace { } }
namespace Crestron.RAD.Common.Interfaces.PowerDevice { public static class PowerDeviceNamespace { } }
namespace Crestron.RAD.Common.Logging { public static class LoggingNamespace { } }
namespace Crestron.RAD.Common.Pages { public static class PagesNamespace { } }
namespace Crestron.RAD.Common.Transports.Usb { public static class UsbNamespace { } }
namespace Crestron.RAD.DeviceTypes { public static class DeviceTypesNamespace { } }
namespace Crestron.RAD.DeviceTypes.Matrix { public static class MatrixNamespace { } }
namespace Crestron.RAD.ProgramLibrary.AttributeHelpers { public static class AttributeHelpersNamespace { } }
namespace Crestron.RAD.ProgramLibrary.DeviceSupport { public static class DeviceSupportNamespace { } }
namespace Crestron.SimplSharp.Reflection { public static class ReflectionNamespace { } }
namespace Crestron.SimplSharp.WebScripting { public static class WebScriptingNamespace { } }
namespace Crestron.SimplSharpPro { public static class SimplSharpProNamespace { } }
