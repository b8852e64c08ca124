/*
 * Acts as the plugin entry point. Startup registers the static instance, hooks the init-complete,
 * client-dispatch and window-message events, and initialises MyTimer with the host. The DragHooker
 * and the six managers are built and started only once the core reports plugin init complete.
 * After that, client messages go to the ActionManager and window messages go to the static
 * DragManager handler. Shutdown reverses this: it clears the instance, unhooks the events and
 * shuts the managers down in the order they started.
 */
using System;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using DragHooker;
using Defective;
using MyClasses;

namespace Defective
{
    public class DefectiveCore : PluginBase
    {
        /// <summary>
        /// Set by the first Startup and cleared in Shutdown; it backs both static accessors so
        /// other code can reach the running plugin.
        /// </summary>
        private static DefectiveCore _Instance;
        private ActionManager _AM;
        private ConfigManager _CM;
        private DragManager _DM;
        private HotkeyManager _HM;
        private PageManager _PM;
        private ScriptManager _SM;
        private DragHooker.DragHooker _DH;

        public static DefectiveCore Instance => _Instance;

        public static PluginHost PluginHost
        {
            get
            {
                // Gives null while no instance is registered, that is before Startup or after
                // Shutdown.
                if (_Instance != null) return _Instance.Host;
                return null;
            }
        }

        #region Startup / Shutdown

        protected override void Startup()
        {
            try
            {
                // Only the first instance is kept; a later Startup while one is registered leaves
                // the existing one in place.
                if (_Instance == null) _Instance = this;

                Core.PluginInitComplete += Core_PluginInitComplete;
                ClientDispatch += DefectiveCore_ClientDispatch;
                WindowMessage += DefectiveCore_WindowMessage;

                MyTimer.Init(Host);
            }
            catch (Exception ex)
            {
                // Errors here are shown in chat instead of propagating to the host.
                Host.Actions.AddChatText("Defective could not start: " + ex.Message, 12);
            }
        }


        // Startup all the main components on PluginInitComplete
        private void Core_PluginInitComplete(object sender, EventArgs e)
        {
            // The DragHooker is created before any manager is constructed or started.
            _DH = new DragHooker.DragHooker(Host);

            _AM = new ActionManager();
            _CM = new ConfigManager();
            _DM = new DragManager();
            _HM = new HotkeyManager();
            _PM = new PageManager();
            _SM = new ScriptManager();

            // All managers are constructed first and then started in a fixed order, which Shutdown
            // repeats.
            _AM.Startup();
            _CM.Startup();
            _DM.Startup();
            _HM.Startup();
            _PM.Startup();
            _SM.Startup();
        }


        private void DefectiveCore_ClientDispatch(object sender, NetworkMessageEventArgs e)
        {
            _AM.ClientDispatch(e);
        }

        private void DefectiveCore_WindowMessage(object sender, WindowMessageEventArgs e)
        {
            // Window messages go to a static DragManager method, not to the _DM instance.
            DragManager.WindowMessage(e);
        }

        protected override void Shutdown()
        {
            try
            {
                _Instance = null;

                Core.PluginInitComplete -= Core_PluginInitComplete;
                ClientDispatch -= DefectiveCore_ClientDispatch;
                WindowMessage -= DefectiveCore_WindowMessage;

                _AM.Shutdown();
                _CM.Shutdown();
                _DM.Shutdown();
                _HM.Shutdown();
                _PM.Shutdown();
                _SM.Shutdown();
            }
            catch (Exception) { }
        } // Shutdown

        #endregion
    } // class DefectiveCore
} // namespace Defective
