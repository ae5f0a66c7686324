/*
 * Keeps a set of RTSP proxy channels in step with the video source list that the listener reports
 * for this adapter. Start launches a background pass that fetches the list as JSON, retrying every
 * two seconds until it parses or the shared cancel signal is set. The pass then compares the list
 * with the one applied last time, removes and stops the channels for entries that disappeared, and
 * creates and starts channels for current entries whose key is not already present. Channels live
 * in a dictionary guarded by a reader-writer lock, while a separate mutex serializes a fetch pass
 * with Stop.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talratec.rdaa.log;
using talratec.rdaa.audio.ffmpeg;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace talratec.rdaa.video
{
    /// <summary>
    /// Each instance serves one adapter: adapterId and privateKey become the credentials of every
    /// destination address it builds.
    /// </summary>
    public class RDVAConnector
    {
        private readonly ILogger logger;

        private readonly string adapterId;
        private readonly string privateKey;

        // IRDVIListener implementation
        private readonly IRDVIListener shieldController;

        /// <summary>
        /// Keyed by "source:destination:id:configuration" as built in Add and Remove, so the same
        /// four values always map to the same channel.
        /// </summary>
        private Dictionary<string, RTSPProxyChannel> rtspProxyChannels;
        /// <summary>
        /// Recursion is allowed, and every access to rtspProxyChannels in this class takes the
        /// write lock.
        /// </summary>
        private ReaderWriterLockSlim rtspProxyChannelsCollectionReaderWriterLockSlim;

        /// <summary>
        /// Set before the task is queued, so a second call made while a pass is pending returns
        /// without starting another.
        /// </summary>
        bool VideoSourcesTaskActive = false;
        /// <summary>
        /// The list applied by the last successful pass. It is null until then, and while it is
        /// null the removal step is skipped.
        /// </summary>
        JArray PreviousVideoSources;
        /// <summary>
        /// Held for a whole fetch pass and by Stop, so Stop waits for a running pass to finish.
        /// </summary>
        readonly object VideoSourceTaskActiveMutex = new object();

        public RDVAConnector(string adapterId, string privateKey, IRDVIListener shieldController, ILogger logger)
        {
            this.adapterId = adapterId;
            this.privateKey = privateKey;

            this.shieldController = shieldController;
            this.logger = logger;

            rtspProxyChannels = new Dictionary<string, RTSPProxyChannel>();
            rtspProxyChannelsCollectionReaderWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        public void Start()
        {
            GetVideoSources();
        }

        private void GetVideoSources()
        {
            // The flag is read outside VideoSourceTaskActiveMutex.
            if (VideoSourcesTaskActive) return;
            VideoSourcesTaskActive = true;

            Task.Factory.StartNew(() =>
            {
                lock (VideoSourceTaskActiveMutex)
                {
                    JArray videoSources = null;
                    // WaitOne(0) only tests the signal, so no fetch is attempted when cancellation
                    // is already set.
                    bool cancelled = RDAA.m_CancelSignaled.WaitOne(0);

                    while (cancelled == false)
                    {
                        try
                        {
                            // A result that is not a JSON array throws too, so it is fetched again.
                            videoSources = JArray.Parse(shieldController.GetVideoSource(adapterId));
                            break;
                        }

                        catch (Exception ex)
                        {
                            logger.Log("RDVAConnector: exception when deserialize local video sources : {0}", ex.ToString());
                            // Waits up to 2000 ms before the next attempt. It returns true as soon
                            // as cancellation is signalled, which ends the loop with videoSources
                            // still null.
                            cancelled = RDAA.m_CancelSignaled.WaitOne(2000);
                        }
                    }

                    // On cancellation the pass ends without touching any channel.
                    if (cancelled == false)
                    {
                        try
                        {
                            // remove unwanted video sources
                            if (PreviousVideoSources != null)
                            {
                                // Removes from PreviousVideoSources one entry equal in all four
                                // fields to each current entry. Whatever is left afterwards was
                                // dropped from the new list.
                                for (int i = 0; i < videoSources.Count; i++)
                                {
                                    string sourceAddress;
                                    string destinationAddress;
                                    string destinationID;
                                    string configuration;

                                    if (!TryGetVideoSourceData(videoSources[i] as JObject, out sourceAddress,
                                        out destinationAddress, out destinationID, out configuration))
                                    {
                                        // Because of this throw, a single unreadable current entry
                                        // sends the pass to the outer catch. No channels are
                                        // removed or added and PreviousVideoSources is not
                                        // replaced.
                                        throw new Exception("RDVAConnector: bad local video source descriptor");
                                    }

                                    // Walks backwards and stops at the first match, so only one
                                    // matching previous entry is taken per current entry.
                                    for (int j = PreviousVideoSources.Count - 1; j >= 0; j--)
                                    {
                                        string psourceAddress;
                                        string pdestinationAddress;
                                        string pdestinationID;
                                        string pconfiguration;

                                        TryGetVideoSourceData(PreviousVideoSources[j] as JObject, out psourceAddress, out pdestinationAddress, out pdestinationID, out pconfiguration);

                                        if (sourceAddress == psourceAddress &&
                                            destinationAddress == pdestinationAddress &&
                                            destinationID == pdestinationID &&
                                            configuration == pconfiguration)
                                        {
                                            // This edits the list remembered from the last pass,
                                            // which is why that list is stored as a deep clone
                                            // rather than as the parsed array itself.
                                            PreviousVideoSources.RemoveAt(j);

                                            break;
                                        }
                                    }
                                }

                                // delete all old vidoe source streams, which have been unregistered
                                for (int i = PreviousVideoSources.Count - 1; i >= 0; i--)
                                {
                                    JObject pvideoSource = (JObject)PreviousVideoSources[i];

                                    try
                                    {
                                        string sourceAddress;
                                        string destinationAddress;
                                        string destinationID;
                                        string configuration;

                                        TryGetVideoSourceData(pvideoSource, out sourceAddress, out destinationAddress, out destinationID, out configuration);

                                        // For example, if the previous list held cameras 1 and 2
                                        // and the new list holds 1 and 3, entry 2 is left over
                                        // here and its channel is stopped. Camera 1 then reaches
                                        // Add with an existing key and keeps running.
                                        Remove(sourceAddress, destinationAddress, destinationID, configuration);
                                    }

                                    catch (Exception ex)
                                    {
                                        logger.Log("RDVAConnector: (remove) Video source parse exception ({0}) : {1}", pvideoSource["uid"], ex.ToString());
                                    }
                                }
                            }

                            // remember the current video sources for the next update
                            PreviousVideoSources = (JArray)videoSources.DeepClone();


                            // parsing video sources and adding their proxy channels
                            for (int i = 0; i < videoSources.Count; i++)
                            {
                                JObject videoSource = (JObject)videoSources[i];

                                try
                                {
                                    string sourceAddress;
                                    string destinationAddress;
                                    string destinationID;
                                    string configuration;

                                    // A descriptor that cannot be read is logged there and gets no channel.
                                    if (TryGetVideoSourceData(videoSource, out sourceAddress, out destinationAddress, out destinationID, out configuration))
                                    {
                                        Add(sourceAddress, destinationAddress, destinationID, configuration);
                                    }
                                }

                                catch (Exception ex)
                                {
                                    logger.Log("RDVAConnector: (add) Video source parse exception ({0}) : {1}", i, ex.ToString());
                                }
                            }
                        }

                        catch (Exception ex)
                        {
                            logger.Log("RDVAConnector: Unhandled exception when retrieving and parsing local video sources : {0}", ex.ToString());
                        }
                    }

                    // Cleared only after the whole pass, including the cancelled and failed cases,
                    // so a later call to GetVideoSources can start a new pass.
                    VideoSourcesTaskActive = false;
                }
            });
        }

        public void Stop()
        {
            lock (VideoSourceTaskActiveMutex)
            {
                // Nothing has been applied yet, so there are no channels to stop.
                if (PreviousVideoSources == null) return;

                // Stops the channel of every remembered entry. PreviousVideoSources itself stays
                // unchanged.
                for (int i = PreviousVideoSources.Count - 1; i >= 0; i--)
                {
                    JObject pvideoSource = (JObject)PreviousVideoSources[i];

                    try
                    {
                        string sourceAddress;
                        string destinationAddress;
                        string destinationID;
                        string configuration;

                        TryGetVideoSourceData(pvideoSource, out sourceAddress, out destinationAddress, out destinationID, out configuration);

                        Remove(sourceAddress, destinationAddress, destinationID, configuration);
                    }

                    catch (Exception ex)
                    {
                        logger.Log("RDVAConnector: (remove) Video source parse exception ({0}) : {1}", pvideoSource["uid"], ex.ToString());
                    }
                }
            }
        }

        private void Add(string sourceAddress, string destinationAddress, string destinationID, string configuration)
        {
            // string.Format writes a null argument as empty. A null configuration therefore gives
            // a key ending in ":", and an empty configuration gives the same key.
            string key = string.Format("{0}:{1}:{2}:{3}", sourceAddress, destinationAddress, destinationID, configuration);

            rtspProxyChannelsCollectionReaderWriterLockSlim.EnterWriteLock();

            try
            {
                // A repeated key is logged and skipped, so a source that is still present keeps
                // its running channel.
                if (!rtspProxyChannels.ContainsKey(key))
                {
                    RTSPProxyChannel rtspProxyChannel = new RTSPProxyChannel(sourceAddress, destinationAddress, destinationID, configuration, logger);
                    rtspProxyChannels.Add(key, rtspProxyChannel);

                    logger.Log("RTSPProxyChannel: SourceAddress={0} DestinationAddress={1} DestinationID={2} has been added",
                        sourceAddress.MaskPasswordFromURI(), destinationAddress.MaskPasswordFromURI(), destinationID);

                    // The channel is started while the write lock is still held.
                    rtspProxyChannel.Start();
                }

                else
                {
                    logger.Log("RTSPProxyChannel: SourceAddress={0} DestinationAddress={1} DestinationID={2} has not been added, already exists",
                        sourceAddress.MaskPasswordFromURI(), destinationAddress.MaskPasswordFromURI(), destinationID);
                }
            }
            finally
            {
                rtspProxyChannelsCollectionReaderWriterLockSlim.ExitWriteLock();
            }
        }

        private void Remove(string sourceAddress, string destinationAddress, string destinationID, string configuration)
        {
            string key = string.Format("{0}:{1}:{2}:{3}", sourceAddress, destinationAddress, destinationID, configuration);

            rtspProxyChannelsCollectionReaderWriterLockSlim.EnterWriteLock();

            try
            {
                // A key with no channel is ignored.
                if (rtspProxyChannels.ContainsKey(key))
                {
                    RTSPProxyChannel rtspProxyChannel = rtspProxyChannels[key];
                    rtspProxyChannels.Remove(key);

                    // The entry is taken out of the dictionary before Stop is called, so a failing
                    // Stop still leaves it removed.
                    rtspProxyChannel.Stop("RDVA connector removed");
                }
            }
            finally
            {
                rtspProxyChannelsCollectionReaderWriterLockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Compares two address arrays element by element with ordinal string equality. A null
        /// array on either side, including both, counts as different, as do arrays of different
        /// lengths.
        /// </summary>
        private bool CompareMultipleSources(string[] multipleSources1, string[] multipleSources2)
        {
            if (multipleSources1 == null || multipleSources2 == null) return false;

            if (multipleSources1.Length != multipleSources2.Length) return false;

            for (int i = 0; i < multipleSources1.Length; i++)
            {
                if (!multipleSources1[i].Equals(multipleSources2[i])) return false;
            }

            return true;
        }

        private bool TryGetVideoSourceData(JObject videoSource, out string sourceAddress, out string destinationAddress, out string destinationID, out string configuration)
        {
            try
            {
                // uid, uri and rdva.uri are required. When one is missing, the indexer yields
                // null, the call throws, and the catch below returns false with every output set
                // to null.
                string videoSourceID = videoSource["uid"].Value<string>();
                string videoSourceURI = videoSource["uri"].Value<string>().Replace("rtsp://", "").Trim();
                string videoSourceUser = videoSource["user"]?.Value<string>()?.Trim();
                string videoSourcePassword = videoSource["password"]?.Value<string>()?.Trim();
                string destinationURI = videoSource["rdva"]["uri"].Value<string>();

                if (string.IsNullOrEmpty(videoSourceUser) || string.IsNullOrEmpty(videoSourcePassword))
                {
                    sourceAddress = videoSourceURI;
                }

                else
                {
                    sourceAddress = string.Format("{0}:{1}@{2}", videoSourceUser, videoSourcePassword, videoSourceURI);
                }

                // The destination always targets port 554 and carries the adapter id and private
                // key as credentials.
                destinationAddress = string.Format("{0}:{1}@{2}:554", adapterId, privateKey, destinationURI);
                destinationID = videoSourceID;
                // configuration is optional and stays null when absent, which Add and Remove then
                // treat as empty in the channel key.
                configuration = videoSource["configuration"]?.Value<string>();

                // multiple sources
                List<string> multipleSources = new List<string>();

                // Each entry in "sources" must be an object with a "uri". An entry that breaks
                // this rule throws, which makes the whole descriptor fail.
                if (videoSource["sources"] != null)
                {
                    foreach (var jtokenSource in videoSource["sources"])
                    {
                        JObject source = (JObject)jtokenSource;

                        // Unlike the primary address, secondary addresses and their credentials
                        // are not trimmed.
                        string sourceSecondaryAddress = source["uri"].Value<string>().Replace("rtsp://", "");
                        string sourceSecondaryUser = source["user"]?.Value<string>();
                        string sourceSecondaryPassword = source["password"]?.Value<string>();

                        if (string.IsNullOrEmpty(sourceSecondaryUser) || string.IsNullOrEmpty(sourceSecondaryPassword))
                        {
                            multipleSources.Add(sourceSecondaryAddress);
                        }

                        else
                        {
                            multipleSources.Add(string.Format("{0}:{1}@{2}", sourceSecondaryUser, sourceSecondaryPassword, sourceSecondaryAddress));
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                logger.Log("RDVAConnector: TryGetVideoSourceData exception : {0}", ex.ToString());

                sourceAddress = null;
                destinationAddress = null;
                destinationID = null;
                configuration = null;

                return false;
            }

            return true;
        }
    }
}
