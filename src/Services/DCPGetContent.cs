/*
 * Fetches the game's reference configuration through the dynamic content pipeline and hands it to
 * the caller as a Result, together with the A/B testing resolution. When the SkipDCP flag is set,
 * Start builds the Result at once from embedded resources. Otherwise it registers two A/B-tested
 * downloadable files, wires the pipeline callbacks to this action's handlers and starts the
 * update. The pipeline then calls a handler, which invokes the matching caller callback and
 * finishes; the success handler reads the cached files back in a format chosen by flags. While the
 * action runs, Update writes the pipeline's progress into the optional label, and Release
 * unsubscribes it.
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

namespace Services
{
	internal class DCPGetContent : GameAction
	{
		/// <summary>
		/// Payload for the success callback: the raw bytes of the reference and reference_override
		/// configurations, plus the A/B variant id and its key-to-value resolution data.
		/// </summary>
		public class Result {
			public string ABTestingVairiantId;
			public Dictionary<string, string> ABTestingResolve;
			public byte[] reference;
			public byte[] reference_override;
		}

		private Action onVerObsolete;
		private Action onVerDeprecated;
		private Action onConfigsDonwloadFail;
		
		private Action<Exception> onDCPFail;
		private Action<Result> onDCPSuccess; 
		
        /// <summary>
        /// Optional; when it is null, Update does nothing.
        /// </summary>
        private UILabel progressIndicator = null;

        public DCPGetContent(Action<Result> onDCPSuccess, Action onVerObsolete, Action onVerDeprecated, Action onConfigsDonwloadFail, Action<Exception> onDCPFail, UILabel progressIndicator)
		{
			
			this.onVerObsolete = onVerObsolete;
			this.onVerDeprecated = onVerDeprecated;
			this.onConfigsDonwloadFail = onConfigsDonwloadFail;
			
			this.onDCPFail = onDCPFail;
			this.onDCPSuccess = onDCPSuccess;
            this.progressIndicator = progressIndicator;
        }

        public override void Start()
        {
            LoggerSingleton<GlobalLogger>.Info("SR NETWORK: STARTING DYNAMIC CONTENT PIPELINE.");

            // Subscribed before branching, so both paths rely on the single unsubscribe in
            // Release.
            Env.OnUpdate += Update;

            //this is for a local flow in offline mode
            if(Env.flags.Has(EnvFlags.SkipDCP))
            {
                LoggerSingleton<GlobalLogger>.Info("SR NETWORK: SUCCESSFULLY FINISHED DYNAMIC CONTENT PIPELINE.");

                Result result = new Result();

                // Offline path: both configs come from embedded text resources, re-encoded as
                // UTF-8 bytes, and the variant id and resolution entries are fixed to Offline
                // values.
                result.reference = Encoding.UTF8.GetBytes(((TextAsset)Resources.Load("reference")).text);
                result.reference_override = Encoding.UTF8.GetBytes(((TextAsset)Resources.Load("reference_override")).text);
                result.ABTestingVairiantId = "Offline";
                result.ABTestingResolve = new Dictionary<string, string>
                {
                    {"VariantId", "Offline"},
                    {"reference", "reference.xml(embeded)"},
                    {"reference_override", "reference_override.xml(embeded)"}
                };

                // The caller receives the Result before locales are reloaded and before the action
                // finishes.
                LangUtils.InvokeEvent(this.onDCPSuccess, result);
                
                Env.localization.ReloadLocales();

                Finish();
                
            }
            else
            {
                // Clears earlier registrations so that the pipeline tracks only the two reference
                // files of this run.
                CustomConfigs.UnregisterAll();

                // The extension chosen here must match the one Handle_DCPSuccess reads back under
                // the same flag: .lzh for the packed form and .xml otherwise.
                if (Env.flags.Has(EnvFlags.UsePackedReference))
                {
                    CustomConfigs.RegisterABTestedDownloadableFile("reference", Path.Combine(Application.persistentDataPath, "reference.lzh"));
                    CustomConfigs.RegisterABTestedDownloadableFile("reference_override", Path.Combine(Application.persistentDataPath, "reference_override.lzh"));
                }
                else
                {
                    CustomConfigs.RegisterABTestedDownloadableFile("reference", Path.Combine(Application.persistentDataPath, "reference.xml"));
                    CustomConfigs.RegisterABTestedDownloadableFile("reference_override", Path.Combine(Application.persistentDataPath, "reference_override.xml"));
                }
                
                // Resolves A/B test variants using the cgs code. Its resolution later supplies the
                // variant id and data that are copied into the Result.
                var resolver = new GluonABTestingResolver(Env.ids.cgsCode);
                
                Zenmetor.DynamicContentPipeline.DynamicContent.Init(Env.ids.baseUrl, resolver);

                Zenmetor.DynamicContentPipeline.DynamicContent.OnObsoleteForcedUpdate = Handle_ObsoleteForcedUpdate;
                Zenmetor.DynamicContentPipeline.DynamicContent.OnDeprecatedForcedUpdate = Handle_DeprecatedForcedUpdate;

                Zenmetor.DynamicContentPipeline.DynamicContent.OnFail = Handle_DLCFail;
                Zenmetor.DynamicContentPipeline.DynamicContent.OnSuccess = Handle_DCPSuccess;

            #region LOW BACKLIGHT OVERRIDE
            // Keeps the screen from dimming or sleeping while content downloads.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            #endregion

                // The handlers must be assigned before this call, because the pipeline reports its
                // outcome through them.
                Zenmetor.DynamicContentPipeline.DynamicContent.StartContentUpdate();
            }
		}

        private void Update()
        {
            if(progressIndicator != null)
            {
                if(Zenmetor.DynamicContentPipeline.DynamicContent.IsUpdateInProgress())
                {
                    // Progress is treated as a fraction and scaled to a rounded percentage. For
                    // example, 0.456 becomes 46, shown as the localized Loading text followed by "
                    // (46%)".
                    progressIndicator.text = Strings.GetParticularString("Message while game updates content from server", "Loading") + " (" + Mathf.RoundToInt(Zenmetor.DynamicContentPipeline.DynamicContent.Progress * 100).ToString() + "%)";
                }
            }
        }

		protected override void Release ()
		{
			base.Release();
            Env.OnUpdate -= Update;
		}

		/// <summary>
		/// The two forced-update handlers differ only in log text and callback. Each stops the
		/// pipeline through the given resolver before reporting.
		/// </summary>
		private void Handle_ObsoleteForcedUpdate(ForcedUpdateResolver resolver)
		{
			LoggerSingleton<GlobalLogger>.Info("DLC: CLIENT VERSION IS OBSOLETE. FORCED UPDATE REQUIRED.");
			resolver.StopPipeline();

			LangUtils.InvokeEvent(this.onVerObsolete); this.Finish();
		}

        private void Handle_DeprecatedForcedUpdate(ForcedUpdateResolver resolver)
		{
			LoggerSingleton<GlobalLogger>.Info("DLC: CLIENT VERSION IS DEPRECATED");
			resolver.StopPipeline();

			LangUtils.InvokeEvent(this.onVerDeprecated); this.Finish();
		}

        private void Handle_DLCFail(Exception error)
		{
            LoggerSingleton<GlobalLogger>.Info("DLC: UPDATE FAILED: " + error.Message);

            // error.Message is read without a guard, so the pipeline must pass a non-null
            // exception.
            LangUtils.InvokeEvent(this.onDCPFail, error); this.Finish();
		}

        private void Handle_DCPSuccess()
		{
            byte[] reference;
            byte[] reference_override;

            try
            {
                // Source precedence: the embedded flag wins over the packed flag. With both flags
                // set, the downloaded files are ignored and the built-in resources are used.
                if (Env.flags.Has(EnvFlags.UseEmbededReference))
                {
                    reference = Encoding.UTF8.GetBytes(((TextAsset)Resources.Load("reference")).text);
                    reference_override = Encoding.UTF8.GetBytes(((TextAsset)Resources.Load("reference_override")).text);
                }
                else if (Env.flags.Has(EnvFlags.UsePackedReference))
                {
                    // Packed files are LZ4-compressed. Each file is read whole from persistent
                    // storage and then decoded from memory.
                    reference = Lz4Decoder.Decode(new MemoryStream(StorageManager.ReadFromLocation(Path.Combine(Application.persistentDataPath, "reference.lzh"))));
                    reference_override = Lz4Decoder.Decode(new MemoryStream(StorageManager.ReadFromLocation(Path.Combine(Application.persistentDataPath, "reference_override.lzh"))));
                }
                else
                {
                    reference = StorageManager.ReadFromLocation(Path.Combine(Application.persistentDataPath, "reference.xml"));
                    reference_override = StorageManager.ReadFromLocation(Path.Combine(Application.persistentDataPath, "reference_override.xml"));
                }
            }
            catch (Exception e)
            {
                LoggerSingleton<GlobalLogger>.Info("DLC: CONFIGURATION LOAD FROM CACHE FAILED: " + e.Message);
                LangUtils.InvokeEvent(this.onConfigsDonwloadFail); 
                this.Finish(); return;
            }

            LoggerSingleton<GlobalLogger>.Info("SR NETWORK: SUCCESSFULLY FINISHED DYNAMIC CONTENT PIPELINE.");

            Result result = new Result();

            result.reference = reference;
            result.reference_override = reference_override;
            result.ABTestingVairiantId = Zenmetor.DynamicContentPipeline.DynamicContent.ABTestingResolution.VariantId;
            result.ABTestingResolve = new Dictionary<string, string>();

            // Copies the resolution data into a new dictionary, so the Result does not share the
            // pipeline's collection.
            foreach(string key in Zenmetor.DynamicContentPipeline.DynamicContent.ABTestingResolution.Data.Keys)
            {
                result.ABTestingResolve.Add(key, Zenmetor.DynamicContentPipeline.DynamicContent.ABTestingResolution.Data[key]);
            }

            // The resolution data must contain a reference key. The dictionary indexer throws
            // KeyNotFoundException otherwise, and this line is outside the try above.
            Env.version = result.ABTestingResolve["reference"];

            LangUtils.InvokeEvent(this.onDCPSuccess, result);
            Env.localization.ReloadLocales();
            this.Finish();
		}


	} 
}
