/*
 * Downloads the server environment and maintenance settings through the dynamic content pipeline
 * and hands them to the caller as a Result holding two JSON-decoded states. When SkipDCP is set,
 * Start fills the Result with fixed offline values. Otherwise it registers Environment.config and
 * Maintenance.config as plain downloadable files under baseUrl, wires the pipeline handlers and
 * starts the update with no A/B resolver. Start keeps the screen awake, and every pipeline handler
 * restores the system sleep setting before calling back and finishing. CanAvoidMaintenance
 * separately caches whether a Local.config file exists in persistent storage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using UnityEngine;
using Zenmetor.Localization;
using Zenmetor.DynamicContentPipeline;
using Zenmetor.ABTesting;
using zenmetor.Gluon;
using Zenmetor.JSON;
using Zenmetor.DynamicContentPipeline.ForcedUpdate;
using Compression;
using Zenmetor;
using Zenmetor.Messaging;

namespace Services
{
	internal class DCPGetEnvironment : GameAction
	{
    #region PRIVATE CONSTANTS
        private const string Environment_config = "Environment.config";
        private const string Maintenance_config = "Maintenance.config";
        private const string Local_config = "Local.config";
    #endregion

        public class Result {

            /// <summary>
            /// Decoded from Environment.config. It holds the ids, the endpoint, the per-operation
            /// timeouts and the agent keys.
            /// </summary>
            public class EnvironmentState {
                public string gameId;
                public string cgsId;

                public zenmetor.Gluon.Endpoint endPoint;

                /// <summary>
                /// Starts empty, so the offline Result, which never sets it, carries an empty
                /// timeout map rather than null.
                /// </summary>
                public Dictionary<OperationCode, int> timeouts = new Dictionary<OperationCode, int>();

                //AGENTS
                public string tapjoyGameAppID;
                public string tapjoyGameSecretKey;
                public string tapjoyGamePPE;

                public string adColonyAppID;
                public string adColonyZoneID;

                public string flurryAdsApiKey;
                public string flurryAdsSpaceName;  
            }

            /// <summary>
            /// Field initializers give OFF for both switches and 100 for leaderboardCap; the
            /// offline Result relies on these defaults.
            /// </summary>
            public class MaintenanceState {
                public enum Status {OFF = 0, ON};
                public Status status;
                public string message;

                public enum Throttle {OFF = 0, ON};
                public Throttle throttle;
                public string throttleMessage;
                public int throttlePvP;

                public int leaderboardCap = 100;
            }

            public EnvironmentState environmentState;
            public MaintenanceState maintenanceState;
		}

        private Action onVerObsolete;
		private Action onVerDeprecated;
		private Action onConfigsDonwloadFail;

		private Action<Exception> onDCPFail;
		private Action<Result> onDCPSuccess;

        private UILabel progressIndicator = null;

        /// <summary>
        /// URL prefix for the two config downloads. The pipeline itself is initialised with
        /// Env.ids.baseUrl instead.
        /// </summary>
        string baseUrl;
	
        public DCPGetEnvironment(string baseUrl, Action<Result> onDCPSuccess, Action onVerObsolete, Action onVerDeprecated, Action onConfigsDonwloadFail, Action<Exception> onDCPFail, UILabel progressIndicator)
		{
			this.onVerObsolete = onVerObsolete;
			this.onVerDeprecated = onVerDeprecated;
			this.onConfigsDonwloadFail = onConfigsDonwloadFail;

			this.onDCPFail = onDCPFail;
			this.onDCPSuccess = onDCPSuccess;
            this.progressIndicator = progressIndicator;
            this.baseUrl = baseUrl;
        }

        public override void Start()
        {
            LoggerSingleton<GlobalLogger>.Info("SR NETWORK: STARTING DYNAMIC CONTENT PIPELINE FOR GETTING GLUON ENVIRONMENT");

            Env.OnUpdate += Update;

            //this is for a CHECK IN OFFLINE MODE
            if(Env.flags.Has(EnvFlags.SkipDCP))
            {
    	        // Offline path: builds the Result in place with a DEV endpoint and fixed ids,
    	        // leaves maintenance and throttle OFF, and returns before any pipeline setup or
    	        // screen-sleep change.
    	        Result result = new Result();

                result.environmentState = new Result.EnvironmentState{
                    gameId = "com.zenmetor.stuntracing.offline",
                    endPoint = zenmetor.Gluon.Endpoint.DEV,
                    cgsId = "offline_proxy",

                    tapjoyGameAppID = "TAPJOY_APP_ID",
                    tapjoyGameSecretKey = "TAPJOY_SECRET_KEY",
                    tapjoyGamePPE = "TAPJOY_PPE_ID",

                    adColonyAppID = "ADCOLONY_APP_ID",
                    adColonyZoneID = "ADCOLONY_ZONE_ID",

                    flurryAdsApiKey = "FLURRY_API_KEY",
                    flurryAdsSpaceName = string.Empty
                };

                // Only the two messages are set here. They are localized now, so the offline
                // maintenance state needs no download.
                result.maintenanceState = new Result.MaintenanceState{
                    message = Strings.GetParticularString("System message", "Server Maintenance is being held. Please, try again later"),
                    throttleMessage = Strings.GetParticularString("System message", "Game servers are overloaded. Please, try again later")
                };

                LoggerSingleton<GlobalLogger>.Info("SR NETWORK: SUCCESSFULLY FINISHED DYNAMIC CONTENT PIPELINE FOR GETTING GLUON ENVIRONMENT.");
                LangUtils.InvokeEvent(this.onDCPSuccess, result); 
                this.Finish(); return;
            }

            // Clears earlier registrations so that the pipeline fetches only these two files in
            // this run.
            CustomConfigs.UnregisterAll();

            // Each file has one source URL, made of baseUrl, "/" and the file name. It is saved
            // under the same name in persistent storage, where Handle_DCPSuccess reads it back.
            CustomConfigs.RegisterDownloadableFile(new string[]{baseUrl + "/" + Environment_config}, Path.Combine(Application.persistentDataPath, Environment_config));
            CustomConfigs.RegisterDownloadableFile(new string[]{baseUrl + "/" + Maintenance_config}, Path.Combine(Application.persistentDataPath, Maintenance_config));
                
            // Unlike the content download, no A/B resolver is passed here.
            DynamicContent.Init(Env.ids.baseUrl, null);

			DynamicContent.OnObsoleteForcedUpdate = Handle_ObsoleteForcedUpdate;
			DynamicContent.OnDeprecatedForcedUpdate = Handle_DeprecatedForcedUpdate;

			DynamicContent.OnFail = Handle_DLCFail;
			DynamicContent.OnSuccess = Handle_DCPSuccess;

            // Copies the AssetBundles entry of ProgressMeterSplitting into the
            // CustomDynamicContent entry before the update starts. The table is reached through
            // the class itself, so the change outlives this action.
            DynamicContent.ProgressMeterSplitting[DynamicContent.UpdateScope.CustomDynamicContent] = DynamicContent.ProgressMeterSplitting[DynamicContent.UpdateScope.AssetBundles];

            #region LOW BACKLIGHT OVERRIDE
            // Set before starting the update; each of the four handlers below sets it back to
            // SystemSetting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            #endregion

			DynamicContent.StartContentUpdate();
        }

        private void Update()
        {
            if(progressIndicator != null)
            {
                if(Zenmetor.DynamicContentPipeline.DynamicContent.IsUpdateInProgress())
                {
                    progressIndicator.text = Strings.GetParticularString("Message while game updates content from server", "Loading") + " (" + Mathf.RoundToInt(Zenmetor.DynamicContentPipeline.DynamicContent.Progress * 100).ToString() + "%)";
                }
            }
        }

		protected override void Release ()
		{
			base.Release();
            Env.OnUpdate -= Update;
		}

		private void Handle_ObsoleteForcedUpdate(ForcedUpdateResolver resolver)
		{
			LoggerSingleton<GlobalLogger>.Info("DLC: CLIENT VERSION IS OBSOLETE. FORCED UPDATE REQUIRED.");

            Screen.sleepTimeout = SleepTimeout.SystemSetting;

			resolver.StopPipeline();

			LangUtils.InvokeEvent(this.onVerObsolete); this.Finish();
		}

		private void Handle_DeprecatedForcedUpdate(ForcedUpdateResolver resolver)
		{
			LoggerSingleton<GlobalLogger>.Info("DLC: CLIENT VERSION IS DEPRECATED");

            Screen.sleepTimeout = SleepTimeout.SystemSetting;

			resolver.StopPipeline();

			LangUtils.InvokeEvent(this.onVerDeprecated); this.Finish();
		}

		private void Handle_DLCFail(Exception error)
		{
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

			LoggerSingleton<GlobalLogger>.Info("DLC: UPDATE FAILED: " + error.Message);

			// error.Message is read without a guard, so the pipeline must supply a non-null
			// exception.
			LangUtils.InvokeEvent(this.onDCPFail, error); this.Finish();
		}

		private void Handle_DCPSuccess()
		{
            #region LOW BACKLIGHT OVERRIDE
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            #endregion

			Result result = new Result();
			
			// Both files are read as UTF-8 text and JSON-decoded. If either fails, whether from a
			// missing file or bad JSON, the action reports onConfigsDonwloadFail and delivers no
			// partial Result.
			try 
			{
                result.environmentState = Zenmetor.JSON.JSONCodec.Decode<Result.EnvironmentState>(Encoding.UTF8.GetString(StorageManager.ReadFromLocation(Path.Combine(Application.persistentDataPath, Environment_config))));
                result.maintenanceState = Zenmetor.JSON.JSONCodec.Decode<Result.MaintenanceState>(Encoding.UTF8.GetString(StorageManager.ReadFromLocation(Path.Combine(Application.persistentDataPath, Maintenance_config))));
            }
			catch (Exception e)
			{
                LoggerSingleton<GlobalLogger>.Info("DLC: CONFIGURATION LOAD FROM CACHE FAILED: " + e.Message);
                LangUtils.InvokeEvent(this.onConfigsDonwloadFail); 
                this.Finish(); return;
			}

            LoggerSingleton<GlobalLogger>.Info("SR NETWORK: SUCCESSFULLY FINISHED DYNAMIC CONTENT PIPELINE.");

			LangUtils.InvokeEvent(this.onDCPSuccess, result); 
			this.Finish();
		}

        /// <summary>
        /// Caches the answer in Env.canAvoidMaintenance on the first call, so adding or removing
        /// Local.config later has no effect while the cached value is set. An exception returns
        /// false; in that case the assignment has not happened, so the next call checks the file
        /// again.
        /// </summary>
        public static bool CanAvoidMaintenance()
        {
            try
            {
                if (Env.canAvoidMaintenance == null)
                {
                    Env.canAvoidMaintenance = File.Exists(Path.Combine(Application.persistentDataPath, Local_config));
                }

                return (bool)Env.canAvoidMaintenance;
            }
            catch (Exception)
            {
                return false;
            }
        }
	} 
}
