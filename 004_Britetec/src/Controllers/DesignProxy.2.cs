/*
 * Supplies an ECU list for design data by reading a JSON file from the app's data folder,
 * deserializing and finalizing it, and passing it to OnEcuListUpdated.
 */
using Britetec.Models;
using Newtonsoft.Json;
using NLog;
using System.IO;
using System.Windows;

namespace Britetec.Controllers {
    /// <summary>
    /// This class provides the ECU list from a local file to support design data
    /// </summary>
    public sealed class DesignProxy : MwProxy {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        public DesignProxy(MainWindow mw, string vendorId, string appVersion) :
            base(mw, vendorId, appVersion, false) {
        }

        public void DesignEcuList(bool ends) {
            string json;
            string path = Path.Combine((Application.Current as App).DataFolder, am.st(-495331333));
            if (File.Exists(path)) {
                json = File.ReadAllText(path);
                log.Info(am.st(-495331381));
            }
            else {
                json = string.Empty;
                log.Info(am.st(-495331414));
            }
            // A missing file leaves json empty, which Json.NET turns into null. FinalizeBuild is
            // then skipped, and null is still passed to OnEcuListUpdated.
            ATEcuList result = JsonConvert.DeserializeObject<ATEcuList>(json);
            result?.FinalizeBuild();
            OnEcuListUpdated(result);
        }

    }
}
