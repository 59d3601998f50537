// Namespaces that the sync files import from other versions and that hold nothing this version uses.
namespace RalraRex.Global.Settings { }
namespace RalraRex.InterApp.Remoting.Global.Data { }
namespace MPCBClient.Data.SessionData { }
namespace RalraRex.Sync.Data { }
namespace RalraRex.Sync.Processes { }
namespace RalraRex.RemoteData.Delegates { }
namespace CyteRix.Collections.ResultObjects { }
namespace CyteRix.RemoteData.Backup.BackupRequest { }
