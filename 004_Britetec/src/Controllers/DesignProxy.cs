/*
 * MwProxy subclass whose BuildDesignEcuList reads ECU_Model_Brand_Method.fake.json from the App
 * data folder. It deserializes the file into an ATEcuList, finalizes it and passes it to
 * OnEcuListUpdated.
 */
using System.IO;
using NLog;

using Britetec.Models;
using Newtonsoft.Json;

namespace Britetec.Controllers
{
    public sealed class DesignProxy : MwProxy
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public DesignProxy(MainWindow window, string licenceFolder, string uiCfgFolder):base(window, licenceFolder, uiCfgFolder, false)
        {

        }

        /// <summary>
        /// The bool parameter is ignored.
        /// </summary>
        public void BuildDesignEcuList(bool _)
        {
            string jsondb;
            string jsonFilename = System.IO.Path.Combine(((App)System.Windows.Application.Current).DataFolder, "ECU_Model_Brand_Method.fake.json");
            if (File.Exists(jsonFilename))
            {
                jsondb = File.ReadAllText(jsonFilename);
                _logger.Info("Design mode ECU fake json database found.");
            }
            else
            {
                jsondb = string.Empty;
                _logger.Info("Design mode ECU fake json database not found or inaccessible.");
            }

            // A missing file leaves an empty string, which JsonConvert deserializes to null. The
            // null-conditional call then skips FinalizeBuild, and OnEcuListUpdated receives null.
            ATEcuList newEcuList = JsonConvert.DeserializeObject<ATEcuList>(jsondb);

            newEcuList?.FinalizeBuild();

            OnEcuListUpdated(newEcuList);
        }
    }
}
