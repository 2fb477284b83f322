// Namespaces the view models import that hold nothing of their own in this build.
namespace Keysight.SmartInstaller.Utilities { }
namespace Keysight.SmartInstaller.Utilities.PackageManager { }
namespace Keysight.SmartInstaller.Extensions.Collections { }
