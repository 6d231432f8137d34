using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Operations;
using Britetec.Models;
using Britetec.Servers;
using Britetec.Tools;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The program's own HTTP clients against the stand-in server (stubs/Servers,
    /// StandInServer), started here on the settings' addresses.
    /// (Signatures name no WPF type: the test runner reads them before the stand-ins are in place.)
    /// </summary>
    public class ServerStandInTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly Properties.Settings Settings = Properties.Settings.Default;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        static ServerStandInTests()
        {
            WpfStandIn.Use();
            RunProgramMain();
        }

        /// <summary>
        /// The program's entry assembly is Autotuner.exe (the version queries send its version):
        /// running its Main in this domain makes it so; the Main stops at its first WPF call.
        /// </summary>
        private static void RunProgramMain()
        {
            try
            {
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(App).Assembly.Location);
            }
            catch (Exception)
            {
            }
        }

        public ServerStandInTests()
        {
            StandInServer.Start();
            Directory.CreateDirectory(folder);
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// MainWindow's proxy, made by its constructor (called with no main window: the runner can't
        /// load MainWindow's WPF types), and the App whose data folder it uses.
        /// </summary>
        private static MwProxy Proxy(string dataFolder)
        {
            var app = (App)FormatterServices.GetUninitializedObject(typeof(App));
            typeof(App).GetField("_dataFolder", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(app, dataFolder);
            Application.Current = (Application)(object)app;

            var call = new DynamicMethod("NewProxy", typeof(MwProxy), new[] { typeof(string), typeof(string) }, typeof(ServerStandInTests), true);
            ILGenerator il = call.GetILGenerator();
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Newobj, typeof(MwProxy).GetConstructors()[0]);
            il.Emit(OpCodes.Ret);
            return ((Func<string, string, MwProxy>)call.CreateDelegate(typeof(Func<string, string, MwProxy>)))(Settings.ApiProdNoJwtUri, Settings.ApiProdUri);
        }

        // The device's arrival checks that the server answers (MainWindow.ReconnectToDevice).
        [Fact]
        public void TheServerCheckFindsTheServerOnItsAddresses()
        {
            Assert.True(ATTools.IsServerReachable(Settings.ApiProdUri, Settings.ApiProdNoJwtUri, false));
            Assert.True(ATTools.IsServerReachable(Settings.ApiProdUri, Settings.ApiProdNoJwtUri, true));
        }

        // The update check and the update menu item (DownloadUpdate_Click): the latest version,
        // read without throwing, and its installer downloaded from the address the proxy gives.
        [Fact]
        public void TheLatestVersionAndItsInstallerComeFromTheUpdateServer()
        {
            MwProxy proxy = Proxy(folder);
            ATVersion latest = proxy.GetLatestApplicationVersion(7);
            Assert.Equal("v2.36.1", latest.ToString());

            Uri installer = proxy.GetLatestApplicationUri(7);
            Assert.Equal(new Uri(Settings.ApiProdNoJwtUri).Authority, installer.Authority);
            string file = Path.Combine(folder, string.Format("BritetecSetup-{0}.exe", latest));
            using (var client = new WebClient())
                client.DownloadFile(installer, file);
            Assert.StartsWith("Stand-in installer of Autotuner 2.36.1", File.ReadAllText(file));
        }

        // A brand's logos come into the cache, light and dark; asked again, the server finds
        // them unchanged (304). A brand without logos is refused and nothing is cached.
        [Fact]
        public async Task TheBrandLogosComeIntoTheCacheOnce()
        {
            MwProxy proxy = Proxy(folder);
            var audi = new ATBrand { Id = 1, Name = "Audi" };
            Assert.True(await proxy.UpdateManufacturerLogo(audi));
            Uri light = proxy.GetCachedManufacturerLogoUri(1, false), dark = proxy.GetCachedManufacturerLogoUri(1, true);
            Assert.NotEqual(File.ReadAllBytes(light.LocalPath), File.ReadAllBytes(dark.LocalPath));
            Assert.False(await proxy.UpdateManufacturerLogo(audi));

            Assert.False(await proxy.UpdateManufacturerLogo(new ATBrand { Id = 2, Name = "Yamaha" }));
            Assert.Null(proxy.GetCachedManufacturerLogoUri(2, false));
        }

        // The news in the user's language (the side panel's feed), and after an update the
        // changelog of the application's version (MainWindow.WorkerCompletion's call), from the news server.
        [Fact]
        public async Task TheNewsAndTheChangelogOfTheVersionComeInTheLanguageAsked()
        {
            string version = typeof(App).Assembly.GetName().Version.ToString(3);
            var mainWindow = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
            var news = new NewsProxy(mainWindow, Settings.NewsHubUri, Settings.NewsApiKey, Settings.NewsServerPath, version);

            List<News> german = await news.GetNews("de-DE");
            Assert.Contains(german, n => n.Type == "news");
            Assert.All(german, n => Assert.Equal("de", n.LangCode));
            // The feed's news items show their banner and open their page (MainWindow.NewsAndDetection's NewsItem).
            using (var client = new HttpClient())
                foreach (News item in german.Where(n => n.Type == "news"))
                {
                    Assert.Equal("image/png", (await client.GetAsync(item.BannerFullPath)).Content.Headers.ContentType.MediaType);
                    Assert.Contains(item.Title, await client.GetStringAsync(item.AbsoluteUri));
                }

            List<News> changelog = await news.GetNews(version, "en-GB");
            Assert.Equal(2, changelog.Count);
            Assert.All(changelog, n => Assert.Equal(News.NewsType.changelog.ToString(), n.Type));
        }

        // The support hours come from the sign-in server (SamProxy), not the default ones. The
        // proxy's constructor needs the main window, which shows the hours through its dispatcher
        // from a pool thread (Mono's Dispatcher.Invoke from there never returns): the proxy gets the address
        // and client its constructor makes.
        [Fact]
        public async Task TheSupportScheduleComesFromTheSignInServer()
        {
            var sam = (SamProxy)FormatterServices.GetUninitializedObject(typeof(SamProxy));
            typeof(SamProxy).GetField("_url", Hidden).SetValue(sam, Settings.AuthenticationUri);
            typeof(SamProxy).GetField("_httpLocation", Hidden).SetValue(sam, Settings.AuthenticationClientId);
            typeof(SamProxy).GetField("_httpClient", Hidden).SetValue(sam, new HttpClient { BaseAddress = new Uri(Settings.AuthenticationUri) });

            Assert.True(await sam.TryFetchSchedule(1));
            Assert.False(sam.IsUsingDefaultSchedule);
            Assert.NotEqual(string.Empty, sam.Schedule.ToString());
        }

        // After the unlock (refused here: the licence check stays) the start finishes the
        // account link; the device is linked to an account, so there is no courtesy ticket and the
        // start goes on.
        [Fact]
        public async Task TheAccountLinkOfALinkedDeviceLetsTheStartGoOn()
        {
            MwProxy proxy = Proxy(folder);
            Assert.Null(await new UnlockWorker(null, proxy, null).FinishAccountLinkAsync());
            await Assert.ThrowsAsync<UnlockException>(() => proxy.ServerMgr.ProcessUnlockChallengeAsync(new byte[] { 1, 2, 3 }));
        }

        // The help page of the selected protocol (ServerManager.GetHelpUrl on the help
        // server's address) names it, in the language and theme asked.
        [Fact]
        public async Task TheHelpPageNamesTheProtocolInTheLanguageAsked()
        {
            var server = new ServerManager(Settings.ApiProdNoJwtUri, folder, "2.36.1");
            ATProtocol protocol = (await server.GetEcuListAsync(false, "en", false)).Key.GetProtocol(100, 1, 10);
            string url = await server.GetHelpUrl(7, protocol, new CultureInfo("de-DE"), true, Settings.AirtableHelpProdUri, true);
            using (var client = new HttpClient())
            {
                string page = await client.GetStringAsync(url);
                Assert.Contains("Bosch EDC17 (OBD)", page);
                Assert.Contains("Zündung", page);
                Assert.Contains("#1e1e1e", page);
                // The side panel's help opens the help server's index of these pages.
                Assert.Contains("Bosch EDC17 (OBD)", await client.GetStringAsync(Settings.AirtableHelpProdUri));
            }
        }

        /// <summary>
        /// Runs the job as the window's thread runs it (MainWindow.WorkerCompletion and the datalog error window
        /// await it there): its continuations come back to this thread's dispatcher, which
        /// dispatches them until the job ends. (Mono's Dispatcher.Invoke from another thread never
        /// returns, so the proxy's setters must run here, as on the window's thread.)
        /// </summary>
        private static void OnWindowThread(Func<Task> job)
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowThreadContext(dispatcher));
            try
            {
                var frame = new DispatcherFrame();
                Task task = job();
                Task.WhenAny(task, Task.Delay(TimeSpan.FromMinutes(1))).ContinueWith(
                    _ => dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => frame.Continue = false)), TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
                Assert.True(task.IsCompleted, "the job did not end");
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class WindowThreadContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public WindowThreadContext(Dispatcher dispatcher) => this.dispatcher = dispatcher;

            public override void Post(SendOrPostCallback callback, object state)
                => dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => callback(state)));
        }

        /// <summary>The answers the program's client got, kept to read after the program read them.</summary>
        private sealed class Answers : DelegatingHandler
        {
            public readonly List<HttpResponseMessage> Received = new List<HttpResponseMessage>();

            public Answers() : base(new HttpClientHandler()) { }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                HttpResponseMessage answer = await base.SendAsync(request, cancellationToken);
                Received.Add(answer);
                return answer;
            }
        }

        // MainWindow.WorkerCompletion's CustomizeGuiAsync (on the window's thread) brings the logos to the files
        // the splash screen's LoadCustomLogo looks for and the colours to the registry values that
        // App.CheckCustomColors puts in the application's resources; asked again with the hash of the
        // file it keeps, the server answers that file empty, which keeps it.
        [Fact]
        public void TheCustomizationBringsTheLogosAndColoursItsReadersRead()
        {
            try
            {
                OnWindowThread(async () =>
                {
                    MwProxy proxy = Proxy(folder);
                    Application application = Application.Current;
                    application.Resources = new ResourceDictionary { { "AccentColorBrush", System.Windows.Media.Brushes.Black }, { "ClassicalNormalRedColor", System.Windows.Media.Brushes.Red } };
                    var window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
                    window.SplashScreen = (SplashScreen)FormatterServices.GetUninitializedObject(typeof(SplashScreen));
                    typeof(System.Windows.Controls.UserControl).GetConstructor(Type.EmptyTypes).Invoke(window.SplashScreen, null);
                    typeof(MwProxy).GetField("mOwner", Hidden).SetValue(proxy, window);

                    await proxy.CustomizeGuiAsync();
                    Assert.True(window.SplashScreen.CustomLogoLoaded && window.SplashScreen.CustomThemeLoaded);
                    byte[] light = File.ReadAllBytes(Path.Combine(folder, SplashScreen.CustomLargeLogoFilename));
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, light.Take(4));
                    Assert.NotEqual(light, File.ReadAllBytes(Path.Combine(folder, SplashScreen.CustomLargeLogoDarkFilename)));
                    var accent = (System.Windows.Media.SolidColorBrush)application.Resources["AccentColorBrush"];
                    Assert.Equal(System.Windows.Media.Color.FromArgb(0xFF, 0x0A, 0x6E, 0xBD), accent.Color);
                    Assert.Equal(System.Windows.Media.Color.FromArgb(0xFF, 0xC6, 0x28, 0x28), ((System.Windows.Media.SolidColorBrush)application.Resources["ClassicalNormalRedColor"]).Color);

                    string theme = Path.Combine(folder, "CustomTheme.json");
                    Dictionary<string, string> parameters = proxy.ServerMgr.GetDefaultParameters();
                    typeof(MwProxy).GetMethod("ComputeFileSha256", Hidden).Invoke(proxy, new object[] { theme, "hThemeJsonHash", parameters });
                    Assert.Equal(string.Empty, (string)(await proxy.ServerMgr.ServerRequestMwJsonAsync("gui/customization", parameters))["theme_colors_json"]);
                });
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Constants.RegistryPathAutotunerTopLevel))
                {
                    key.DeleteValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_AccentColorBrushString, false);
                    key.DeleteValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_NormalRedBrushString, false);
                }
            }
        }

        // The datalog error window's support button (GenericErrorDatalog, on the window's thread)
        // sends the request with its log archive; the sign-in server accepts it and answers with the
        // page of the request, which the program opens in the browser, and the proxy is ready again.
        // (Mono opens no address: its Process.Start finds no program for it and throws
        // Win32Exception, the one failure let by.)
        [Fact]
        public void TheSupportRequestIsAcceptedAndItsPageShowsIt()
        {
            var answers = new Answers();
            OnWindowThread(async () =>
            {
                MwProxy proxy = Proxy(folder);
                // Mono's dependency properties have no default value: the proxy's flag gets WPF's.
                proxy.SetValue((DependencyProperty)typeof(MwProxy).GetField("ReadyProperty", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), false);
                ((App)(object)Application.Current).UILanguage = "de-DE";
                ATProtocol protocol = (await proxy.ServerMgr.GetEcuListAsync(false, "en", false)).Key.GetProtocol(100, 1, 10);
                var window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
                typeof(MainWindow).GetField("_middleWareProxy", Hidden).SetValue(window, proxy);
                var sam = (SamProxy)FormatterServices.GetUninitializedObject(typeof(SamProxy));
                typeof(SamProxy).GetField("_parent", Hidden).SetValue(sam, window);
                typeof(SamProxy).GetField("_url", Hidden).SetValue(sam, Settings.AuthenticationUri);
                typeof(SamProxy).GetField("_authorization", Hidden).SetValue(sam, Settings.AuthenticationAudience);
                typeof(SamProxy).GetField("_httpClient", Hidden).SetValue(sam, new HttpClient(answers) { BaseAddress = new Uri(Settings.AuthenticationUri) });

                Exception shown = await Record.ExceptionAsync(() => sam.TrySendSupportRequestAsync("SERIAL_7", protocol, "Datalog stopped", string.Empty));
                Assert.True(shown == null || shown is Win32Exception, shown?.ToString());
                Assert.True(proxy.IsReady);
                Assert.Equal(HttpStatusCode.Created, answers.Received.Single().StatusCode);
                string page = JsonConvert.DeserializeObject<SupportRequestURL>(await answers.Received.Single().Content.ReadAsStringAsync()).url;
                Assert.Contains(string.Format("lang=de-DE&method_id={0}&files=", protocol.Method.Id), page);
                using (var client = new HttpClient())
                    Assert.Contains(string.Format("Datalog stopped ({0} {1})", ATConstants.APP_NAME, ATConstants.APP_VERSION), WebUtility.HtmlDecode(await client.GetStringAsync(page)));
            });
        }

        // The firmware fix (OperationPanel.Tools's CheckFirmwareUpgrade) asks the latest hardware
        // version about the device's firmware (its parts and variant, compared with the device's), then
        // downloads the newer parts' images from the addresses the proxy gives, not the installer.
        [Fact]
        public void TheLatestHardwareVersionAndItsImagesComeFromTheUpdateServer()
        {
            // Mono's dependency objects find their dispatcher by their thread: this thread's is made first.
            _ = Dispatcher.CurrentDispatcher;
            MwProxy proxy = Proxy(folder);
            Assert.True(proxy.Connect());
            ATHardwareVersion latest = proxy.GetLatestHardwareVersion();
            // The panel's comparison (Equals: the numbers and the device's variant).
            string variant = proxy.Interface.GetDriver();
            Assert.True(new ATHardwareVersion(new ATHardwareVersionPart(1, 3, 0, variant), new ATHardwareVersionPart(3, 5, 0, variant)).Equals(latest), latest.ToString());

            string file = Path.Combine(folder, "image.bin");
            using (var client = new WebClient())
            {
                client.DownloadFile(proxy.GetLatestFirmwareUri(), file);
                Assert.StartsWith("Stand-in firmware 3.5.0", File.ReadAllText(file));
                client.DownloadFile(proxy.GetLatestBootloaderUri(), file);
                Assert.StartsWith("Stand-in bootloader 1.3.0", File.ReadAllText(file));
            }
        }
    }
}
