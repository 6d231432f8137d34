using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Models;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Added (the operation panel calls it once an identification has read the ECU's hardware id
    /// and its extra information): asks the server which files it holds for the identified ECU
    /// and builds the dialog that offers them, after the vehicle's brand:
    /// - VAG brands: the software versions for the hardware id, beside the version the ECU runs
    ///   (the extra information, "id_version"; FormatException when it is not one);
    /// - BMW: the F and G series get their back-to-stock files (three for an ECU: cboot,
    ///   application, calibration; one calibration for a TCU); the E series has none;
    /// - any other brand the server serves: its one back-to-stock file.
    /// The server tells whether it serves the brand at all (BrandNotSupportedException when not);
    /// no file gives NoCompatibleFileFoundOnServer (NoBMWFGCompatibleFileFoundOnServer for BMW).
    /// </summary>
    public sealed class SoftwareSelectionDialogFactory
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>The server's list of the files it holds for an ECU.</summary>
        internal const string ServerFilesPath = "v1/backtostock/files";

        private static readonly string[] VagBrands = { "Audi", "VW", "Volkswagen", "Seat", "Skoda", "Cupra" };
        private static readonly string[] BmwBrands = { "BMW", "Mini" };

        /// <summary>The protocol of the identified ECU.</summary>
        public ATProtocol SelectedProtocol { get; set; }

        /// <summary>
        /// The dialog for the identified ECU, created on the dispatcher's thread; the exceptions
        /// above when there is nothing to offer.
        /// </summary>
        public async Task<AbstractSoftwareSelectionDialog> CreateDialogAsync(MwProxy mwProxy, Dispatcher dispatcher, string extraInfo, string hardwareId)
        {
            ATBrand brand = SelectedProtocol.Brand;
            bool isBmw = IsBrandOf(BmwBrands);
            // The E series is known from the model, so the server is not asked.
            if (isBmw && (SelectedProtocol.Model.Version ?? string.Empty).StartsWith("E", StringComparison.OrdinalIgnoreCase))
            {
                throw new BmwESeriesNoBack2StockException(string.Format("{0} {1} ({2})", brand.Name, SelectedProtocol.Model.Name, SelectedProtocol.Model.Version));
            }

            List<string> files = await GetServerFilesAsync(mwProxy, hardwareId, extraInfo);

            if (IsBrandOf(VagBrands))
            {
                // The running version is parsed first, so bad identification data is told apart
                // from a missing file.
                var current = new ATVagId(extraInfo);
                if (files.Count == 0)
                {
                    throw new NoCompatibleFileFoundOnServer(string.Format("No software for {0} ({1})", hardwareId, extraInfo));
                }
                var versions = files.Select(f => new ATVagId(f)).ToList();
                return Create(dispatcher, mwProxy, () => new VagSoftwareSelectionDialog(versions, current, brand));
            }

            if (isBmw)
            {
                if (SelectedProtocol.Ecu.IsTCU)
                {
                    if (files.Count < 1)
                    {
                        throw new NoBMWFGCompatibleFileFoundOnServer(string.Format("No TCU calibration for {0}", hardwareId));
                    }
                    var calibration = new ATVrId(files[0]);
                    return Create(dispatcher, mwProxy, () => new BmwTCUFandGBackToStockDialog(calibration, brand));
                }
                if (files.Count != 3)
                {
                    throw new NoBMWFGCompatibleFileFoundOnServer(string.Format("{0} of the 3 ECU files for {1}", files.Count, hardwareId));
                }
                var vrIds = files.Select(f => new ATVrId(f)).ToList();
                return Create(dispatcher, mwProxy, () => new BmwECUFandGBackToStockDialog(vrIds, brand));
            }

            if (files.Count == 0)
            {
                throw new NoCompatibleFileFoundOnServer(string.Format("No back to stock file for {0}", hardwareId));
            }
            var vrId = new ATVrId(files[0]);
            return Create(dispatcher, mwProxy, () => new GenericBackToStockDialog(vrId));
        }

        private bool IsBrandOf(string[] brands)
        {
            return brands.Contains(SelectedProtocol.Brand.Name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The files the server holds for the ECU of the protocol with this hardware and software
        /// id, in its order.
        /// </summary>
        private async Task<List<string>> GetServerFilesAsync(MwProxy mwProxy, string hardwareId, string softwareId)
        {
            var parameters = mwProxy.ServerMgr.GetDefaultParameters();
            parameters["brand"] = SelectedProtocol.Brand.Name;
            parameters["method_id"] = SelectedProtocol.Method.Id.ToString(CultureInfo.InvariantCulture);
            parameters["ecu_id"] = SelectedProtocol.Ecu.Id.ToString(CultureInfo.InvariantCulture);
            parameters["model_year_engine_id"] = SelectedProtocol.ModelYearEngineId.ToString(CultureInfo.InvariantCulture);
            parameters["hw_id"] = hardwareId;
            parameters["sw_id"] = softwareId ?? string.Empty;

            Dictionary<string, dynamic> reply = await mwProxy.ServerMgr.ServerRequestMwJsonAsync(ServerFilesPath, parameters);
            if (!reply.TryGetValue("supported", out dynamic supported) || !(bool)supported)
            {
                throw new BrandNotSupportedException(SelectedProtocol.Brand.Name);
            }
            var files = new List<string>();
            if (reply.TryGetValue("files", out dynamic list) && list != null)
            {
                foreach (object file in (List<object>)list)
                {
                    files.Add((string)file);
                }
            }
            Logger.Info("Server files for {0}: {1}", hardwareId, string.Join(", ", files));
            return files;
        }

        private static AbstractSoftwareSelectionDialog Create(Dispatcher dispatcher, MwProxy mwProxy, Func<AbstractSoftwareSelectionDialog> create)
        {
            return dispatcher.Invoke(() =>
            {
                AbstractSoftwareSelectionDialog dialog = create();
                dialog.Owner = Application.Current.MainWindow;
                dialog.MiddlewareProxy = mwProxy;
                return dialog;
            });
        }
    }
}
