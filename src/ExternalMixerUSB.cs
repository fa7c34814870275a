/*
 * Wraps a native USB mixer driver and keeps one lazily created shared instance that tracks whether
 * a mixer is plugged in, loads its calibration data and answers correction queries. A WMI watcher
 * on USB controller-device events calls checkConnection, which opens the first matching device,
 * reads the info file, then reads either the combined correction files (format 2.0 and later) or
 * the separate per-vector files, reads IF path and PLL settings, starts an LO power monitor and
 * raises StateChangedEvent. Every driver call uses the handle in DEV_INST, and calibration XML
 * passes through fixed temporary files that are deleted after parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Agilent.Physics.BasicMath;
using Agilent.Physics.Logging;
using Agilent.SAPhysics.ExternalMixing;
using PhysicsServices = Agilent.PhysicsServices;

namespace HADS
{
    /// The .NET wrapper for Phoenix.DLL, the driver for the USB external mixer.
    public sealed class ExternalMixerUSB
    {
        #region ExtendAPI

        // The DLL 
        private const String MIXER_DLL = "Phoenix.dll";

        // Data Selection Lists
        public enum ExternalMixerDataSelection : int
        {
            /// <summary>
            /// Selector codes passed as the first argument of readCalDataXML and writeCalDataXML.
            /// Each parser below pairs one code with its own temporary output file.
            /// </summary>
            ExtMixInfoData = 0,
            HarmonicNumbers = 1,
            RfFrequencies = 2,
            RfCorrections = 3,
            TargetDetVotages = 4,
            IFCorrections = 5,
            NormDualRFCorrections = 6,
            AuxIFCorrections = 7
        }

        // File Locations
        private const String TARGETVOLTS_XML = @"c:\temp\ExtMixTargetVolts_Out.xml";
        /// <summary>
        /// Fixed output paths. The driver writes the requested calibration block to one of these,
        /// the matching parser loads it, and a finally block deletes it, so the same path is reused
        /// on every connection.
        /// </summary>
        private const String RFFREQUENCIES_XML = @"c:\temp\ExtMixRFFrequencies_Out.xml";
        private const String RFCORRECTIONS_XML = @"c:\temp\ExtMixRFCorrections_Out.xml";
        private const String HARMONICNUMBERS_XML = @"c:\temp\ExtMixHarmonicNumbers_Out.xml";
        private const String EXTMIXINFO_XML = @"c:\temp\ExtMixInfo_Out.xml";
        private const String IFCORRECTIONS_XML = @"c:\temp\ExtMixIFCorrections_Out.xml";
        private const String NORM_DUAL_CORR_XML = @"c:\temp\ExtMixCorrections_Out.xml";
        private const String AUX_IF_CORR_XML = @"c:\temp\AuxIfCorrections_Out.xml";
        /// <summary>
        /// Key handed to the encryption helper when writing and reading the cached correction files
        /// under m_StoredCalFileLocation.
        /// </summary>
        private const String PASSWORD = "<encryption-password>";
        
        // DLL API functions
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int openMixer(ref UInt32 devinst);

        /// <summary>
        /// Opens a mixer by its device path and writes the driver handle into handle.
        /// openMixer_ByPath builds that path from WMI data and passes DEV_INST here by reference.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL, EntryPoint = "openMixerByPath")]
        public static extern int m_openMixerByPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            String path, ref UInt32 handle);

        /// <summary>
        /// Releases the handle. It is called when parsing fails during connection and when a
        /// temperature read reports that the device is gone.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int closeMixer(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devinst);

        /// <summary>
        /// Reads the LO detector voltage into pDetV for the given handle. Like the other imports it
        /// returns an int status, which the wrappers pass through unchanged, and PHOENIX_ERROR_OK
        /// (0) means success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getDetectorVoltage(ref Double pDetV,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getDetectorCount(ref int detectorCount,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);

        /// <summary>
        /// Asks the driver to write the calibration block chosen by settings, an
        /// ExternalMixerDataSelection value, as XML to fileNameAndPath. The parsers then load that
        /// file.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int readCalDataXML([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 settings, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            String fileNameAndPath, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        /// <summary>
        /// Counterpart of readCalDataXML, taking the same kind of selector, a file path and the
        /// handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int writeCalDataXML([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 setting, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            String fileNameAndPath, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        /// <summary>
        /// Sets the LO attenuator DAC to dac_count. The class reports 0 to 4095 as the range
        /// through LoAttenDacMin and LoAttenDacMax.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int driveAttenuator([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] int dac_count,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        /// <summary>
        /// Reads and writes the raw IF path code. The IFPath property and ReadIFPath translate
        /// between these codes and ExternalMixerIFPath.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getIFPath(ref int ifPath, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);
        
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int setIFPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] int ifPath,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);
        
        /// <summary>
        /// LED controls. errorDetected turns the error LED on, and checkConnection keeps the busy
        /// LED on while calibration data load.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int onBusyLED([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int offBusyLED([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int onPowerLED([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int offPowerLED([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int onErrorLED([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int offErrorLED([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        /// <summary>
        /// Fills temperature with the mixer temperature. readMixerTemperature stores the value in
        /// m_LatestMixerTemperature, which feeds both temperature corrections, and its status tells
        /// checkConnection whether a connected device is still present.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int readTemperature(ref int temperature, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getAttenuatorCount(ref int dac_count,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        /// <summary>
        /// Alarm threshold calls used with the LO monitor. checkConnection sets the threshold to
        /// m_LOConnectedThreshold from the info file before it starts the monitor.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getAlarmThreshold(ref Double pAlarmThreshold,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int setAlarmThreshold(Double pAlarmThreshold,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int clearAlarmThreshold(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int triggerAlarmThreshold(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        /// <summary>
        /// Bit flags, so one reported condition can combine them. For example, 3 means LOPowered
        /// and PLLLocked together, with PLLEnabled clear.
        /// </summary>
        [Flags]
        public enum MixerCondition : int
        {
            LOPowered = 0x00000001,
            PLLLocked = 0x00000002,
            PLLEnabled = 0x00000004
        }

        /// <summary>
        /// Takes the last known condition by reference plus an abort handle. The waitForStateChange
        /// wrapper forwards both together with DEV_INST.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int waitForStateChange([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)]
            ref MixerCondition state, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.SysUInt)]IntPtr abortHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int triggerAlarm([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]UInt32 devInst);

        /// <summary>
        /// The PLL enable flag and state cross the boundary as ints. The wrappers below turn them
        /// into bool and ExternalMixerPLLState.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getPLLEnabled(ref int enabled, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int setPLLEnabled([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] int enabled,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getPLLState(ref int pllState,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getPLLFrequencyMHz(ref int frequencyMHz,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);

        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int setPLLFrequencyMHz([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] int frequencyMHz, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);
                
        /// <summary>
        /// Both calls write into a buffer the caller supplies as a raw pointer, so the wrappers pin
        /// managed byte arrays for the length of the call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getFWAlphaVersion(IntPtr version, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);
        
        [System.Runtime.InteropServices.DllImport(MIXER_DLL)]
        private static extern int getDescriptorModel(IntPtr model, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] UInt32 devInst);
        
        // DLL method wrappers
        public int openMixer()
        {
            // Fills DEV_INST directly, so the handle used by every later call comes from this
            // open.
            return openMixer(ref DEV_INST);
        }

        public int openMixerByPath(String argDevPath, ref UInt32 argDevHandle)
        {
            // Unlike the other wrappers, this one passes the caller's handle variable rather than
            // DEV_INST. openMixer_ByPath passes DEV_INST itself, so the opened handle lands there.
            return m_openMixerByPath(argDevPath, ref argDevHandle);
        }

        public int closeMixer()
        {
            // DEV_INST keeps its value after closing. openMixer_ByPath sets it to uint.MaxValue
            // before the next open.
            return closeMixer(DEV_INST);
        }

        public int readDetectorVoltage(ref Double pDetCArg)
        {
            return getDetectorVoltage(ref pDetCArg, DEV_INST);
        }

        public int readDetectorCount(ref int detectorCount)
        {
            return getDetectorCount(ref detectorCount, DEV_INST);
        }

        public int readMixerCalData(UInt32 theFileEnum, String fileNameAndPath)
        {
            // Every caller in this class passes an ExternalMixerDataSelection value cast to uint
            // as theFileEnum.
            return readCalDataXML(theFileEnum, fileNameAndPath, DEV_INST);
        }

        public int writeMixerCalData(UInt32 theFileEnum, String fileNameAndPath)
        {
            return writeCalDataXML(theFileEnum, fileNameAndPath, DEV_INST);
        }

        public int setAttenuator(int dacCountArg)
        {
            // The value is passed to the driver unchecked. LoAttenDacMin and LoAttenDacMax give
            // the 0 to 4095 range the class reports.
            return driveAttenuator(dacCountArg, DEV_INST);
        }
        
        public int getIFPath(ref int ifPath)
        {
            // Returns the raw driver code. ReadIFPath maps it onto ExternalMixerIFPath.
            return getIFPath(ref ifPath, DEV_INST);
        }

        public int setIFPath(int ifPath)
        {
            return setIFPath(ifPath, DEV_INST);
        }

        public int ledBusyOn()
        {
            return onBusyLED(DEV_INST);
        }

        public int ledBusyOff()
        {
            return offBusyLED(DEV_INST);
        }

        public int ledPowerOn()
        {
            return onPowerLED(DEV_INST);
        }

        public int ledPowerOff()
        {
            return offPowerLED(DEV_INST);
        }

        public int ledErrorOn()
        {
            return onErrorLED(DEV_INST);
        }

        public int ledErrorOff()
        {
            return offErrorLED(DEV_INST);
        }

        public int readMixerTemperature()
        {
            // The driver receives m_LatestMixerTemperature by reference, so LatestMixerTemperature
            // and both temperature corrections follow each read, including the reads in
            // checkConnection's polling loop.
            return readTemperature(ref m_LatestMixerTemperature, DEV_INST);
        }
        
        public int readBackAttenuator(ref int dacCountArg)
        {
            return getAttenuatorCount(ref dacCountArg, DEV_INST);
        }

        public int getAlarmThreshold(ref Double pAlarmThresholdArg)
        {
            return getAlarmThreshold(ref pAlarmThresholdArg, DEV_INST);
        }

        public int setAlarmThreshold(Double pAlarmThresholdArg)
        {
            return setAlarmThreshold(pAlarmThresholdArg, DEV_INST);
        }

        public int clearAlarmThreshold()
        {
            return clearAlarmThreshold(DEV_INST);
        }

        public int triggerAlarmThreshold()
        {
            return triggerAlarmThreshold(DEV_INST);
        }

        public int waitForStateChange(ref MixerCondition state, IntPtr abortHandle)
        {
            // Hands the caller's state and abort handle to the driver with the current handle.
            // state is updated in place.
            return waitForStateChange(ref state, abortHandle, DEV_INST);
        }

        public int triggerAlarm()
        {
            return triggerAlarm(DEV_INST);
        }

        public int getPLLEnabled(ref bool enabled)
        {
            int iEnabled = 0;
            int res = getPLLEnabled(ref iEnabled, DEV_INST);
            // Only a driver value of exactly 1 counts as enabled. Zero and every other value give
            // false.
            enabled = iEnabled == 1;
            return res;
        }

        public int setPLLEnabled(bool enabled)
        {
            // true is sent as 1 and false as 0, the same coding that getPLLEnabled reads back.
            return setPLLEnabled(enabled ? 1 : 0, DEV_INST);
        }

        public int getPLLState(ref ExternalMixerPLLState pllState)
        {
            int pllStateInt = 0;
            int res = getPLLState(ref pllStateInt, DEV_INST);
            // The int is cast without a range check, so a code outside ExternalMixerPLLState's
            // named values passes through as an unnamed enum value.
            pllState = (ExternalMixerPLLState)pllStateInt;
            return res;
        }

        public int getPLLFrequencyMHz(ref int frequencyMHz)
        {
            return getPLLFrequencyMHz(ref frequencyMHz, DEV_INST);
        }

        public int setPLLFrequencyMHz(int frequencyMHz)
        {
            return setPLLFrequencyMHz(frequencyMHz, DEV_INST);
        }
        
        public int getFWAlphaVersion(ref String version)
        {
            // A 10-byte buffer is pinned so the native code can write into it. The handle is freed
            // in the finally block even if the call throws.
            int len = 10;
            byte[] bytes = new byte[len];
            var byteHandle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            int result;
            try
            {
                result = getFWAlphaVersion(byteHandle.AddrOfPinnedObject(), DEV_INST);
                // All ten bytes are decoded as ASCII and trailing NUL characters trimmed. version
                // is set whatever status the driver returned.
                version = Encoding.ASCII.GetString(bytes).TrimEnd("\0".ToCharArray());
            }
            finally
            {
                byteHandle.Free();
            }
            return result;
        }

        public int GetDescriptorModel(out String model)
        {
            int result;
            // 255-byte buffer pinned for the driver to fill. bytes[0] is then read as the
            // descriptor's total length, and the text as UTF-16 starting at offset 2.
            byte[] bytes = new byte[255];
            var byteHandle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                result = getDescriptorModel(byteHandle.AddrOfPinnedObject(), DEV_INST);

                // Find the last character that is not padding (0x00 or 0xFF)
                int lastShortIndex = bytes[0] - 2;
                while (lastShortIndex > 0 && (bytes[lastShortIndex] == 0x00 || bytes[lastShortIndex] == 0xFF)) lastShortIndex -= 2;

                // lastShortIndex is both the offset of the last kept UTF-16 unit and the byte
                // count read from offset 2. For example, bytes[0] = 22 gives 20, so ten characters
                // span bytes 2 to 21; if bytes[20] is padding, it steps to 18 and nine characters
                // remain. A result of zero or less gives an empty model and returns -1 in place of
                // the driver's status.
                if (lastShortIndex <= 0)
                {
                    model = String.Empty;
                    result = -1;
                }
                else
                {
                    // Encoding.Unicode is little-endian UTF-16. This decodes lastShortIndex bytes
                    // starting at offset 2.
                    model = Encoding.Unicode.GetString(bytes, 2, lastShortIndex);
                }
            }
            finally
            {
                byteHandle.Free();
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Creates the single instance lazily under m_lock, so threads racing on first access still
        /// get the same object. The constructor runs inside the lock.
        /// </summary>
        public static ExternalMixerUSB Instance
        {
            get
            {
                lock (m_lock)
                {
                    if (m_instance == null)
                    {
                        m_instance = new ExternalMixerUSB();
                    }
                    return m_instance;
                }
            }
        }

        /// <summary>
        /// Sets defaults, builds the WMI watcher without starting it and sets the cache folder.
        /// initUsbMonitor must be called afterwards to look for a present mixer and begin watching.
        /// </summary>
        private ExternalMixerUSB()
        {
            ClearMixerInformation();

            try
            {
                // The watcher field is static, so any earlier watcher is stopped and dropped
                // before a new one is made.
                if (managementEventWatcher != null)
                {
                    managementEventWatcher.Stop();
                    managementEventWatcher = null;
                }

                WqlEventQuery query = new WqlEventQuery();
                ManagementOperationObserver observer = new ManagementOperationObserver();

                // Bind to local machine
                ManagementScope scope = new ManagementScope("root\\CIMV2");
                // Enables the privileges that WMI needs on this scope before the watcher
                // subscribes.
                scope.Options.EnablePrivileges = true; //sets required privilege

                // __InstanceOperationEvent covers creation, deletion and modification events.
                // WithinInterval makes WMI poll every 2 seconds, so a plug or unplug can take up
                // to about two seconds to be reported.
                query.EventClassName = "__InstanceOperationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 2);
                // Limits events to Win32_USBControllerDevice instances, the association between a
                // USB controller and a device attached to it.
                query.Condition = "TargetInstance ISA 'Win32_USBControllerDevice' ";
                managementEventWatcher = new ManagementEventWatcher(scope, query);
                managementEventWatcher.EventArrived += new EventArrivedEventHandler(Usb_EventArrived);

                // UnknownState makes the first checkConnection take the connect branch.
                ExtMixState = ExternalMixerState.UnknownState;

                // Folder for encrypted copies of the combined and auxiliary correction files,
                // named by serial number and calibration time. File names are appended directly,
                // so the path keeps its trailing backslash.
                m_StoredCalFileLocation = @"C:\Temp\ExtMix\";

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Connects to an already attached mixer first, then starts the watcher so that later plug
        /// and unplug events call checkConnection again.
        /// </summary>
        public void initUsbMonitor()
        {
            // Check if it's already connected
            checkConnection();

            // attach so we can detect the removal of the device
            if (managementEventWatcher != null)
            {
                managementEventWatcher.Start();
            }
        }

        /// <summary>
        /// Stops event delivery only. The open device, the LO monitor and the state are left as
        /// they are.
        /// </summary>
        public void stopUsbMonitor()
        {
            if (managementEventWatcher != null)
            {
                managementEventWatcher.Stop();
            }
        }

        /// <summary>
        /// Runs on the thread WMI uses to deliver events. Every embedded object in the event, such
        /// as TargetInstance, is scanned for a property whose origin is CIM_DeviceConnection. The
        /// break leaves only the inner loop, so an event carrying two such objects runs
        /// checkConnection twice.
        /// </summary>
        public void Usb_EventArrived(object sender, EventArrivedEventArgs e)
        {
            foreach (PropertyData pd in e.NewEvent.Properties)
            {
                ManagementBaseObject mbo = pd.Value as ManagementBaseObject;
                if (mbo != null)
                {
                    foreach (PropertyData pd2 in mbo.Properties)
                    {
                        if (String.Compare("CIM_DeviceConnection", pd2.Origin, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // USB device connected or disconnected
                            checkConnection();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// State events carry the new ExtMixState value. fireStateChangeEvent raises one only when
        /// checkConnection recorded a change.
        /// </summary>
        public delegate void USBChangedEventHandler(object sender, ExternalMixerState e);

        public event USBChangedEventHandler StateChangedEvent;

        private void fireStateChangeEvent()
        {
            if (StateChangedEvent != null)
            {
                StateChangedEvent(this, ExtMixState);
            }
        }

        public delegate void LOLostEventHandler(object sender, uint e);

        public event LOLostEventHandler LOLostEvent;

        /// <summary>
        /// Relays the LO monitor's power-change notification and passes its state value on to
        /// subscribers.
        /// </summary>
        private void fireLOLostEvent(uint handle, uint state)
        {
            if (LOLostEvent != null)
            {
                LOLostEvent(this, state);
            }
        }

        public delegate void ConditionChangedEventHandler(object sender, MixerCondition condition);

        public event ConditionChangedEventHandler ConditionChangedEvent;

        /// <summary>
        /// Stores the condition in Condition before raising the event, so handlers that read the
        /// property see the new value.
        /// </summary>
        private void fireConditionChangedEvent(uint sender, MixerCondition condition)
        {
            Condition = condition;
            if(ConditionChangedEvent != null)
            {
                ConditionChangedEvent(this, condition);
            }
        }

        /// <summary>
        /// Last condition reported by the LO monitor. It can be set from outside and is not reset
        /// by ClearMixerInformation.
        /// </summary>
        public MixerCondition Condition { get; set; }

        /// <summary>
        /// Connection states in order of readiness. checkConnection moves between NotConnected and
        /// Connected, and only readyForUse moves Connected on to AlignedAndReady.
        /// </summary>
        public enum ExternalMixerState
        {
            UnknownState = 0,
            NotConnected = 1,
            Connected,
            AlignedAndReady
        }

        /// <summary>
        /// Called after a failed driver call or an unusable calibration file. It only lights the
        /// error LED; it does not change state or throw.
        /// </summary>
        private void errorDetected()
        {
            // Experimental - just setting the error LED on any ErrorCode reported from
            // underlying firmware
            ledErrorOn();
        }

        /// <summary>
        /// Scans the USB controller-device associations for the first dependent device whose ID
        /// matches sm_PathRegex, turns that ID into a device path and opens it into DEV_INST.
        /// Returns PHOENIX_ERROR_NO_DEVICES_TO_OPEN when nothing matches, with DEV_INST left at
        /// uint.MaxValue.
        /// </summary>
        private int openMixer_ByPath()
        {
            int pRetVal = PHOENIX_ERROR_NO_DEVICES_TO_OPEN;
            DEV_INST = uint.MaxValue;
            // Loop through all instances of the USBControllerDevice class.
            foreach (ManagementObject o in sm_UsbClass.GetInstances())
            {
                // Read the "Dependent" property as a string.
                string dependentProperty = o.Properties["Dependent"].Value as string;
                if (dependentProperty != null)
                {
                    // See if the device path appears in the "Dependent" Property.
                    Match m = sm_PathRegex.Match(dependentProperty);
                    if (m.Success)
                    {
                        // Extract the device instance ID.
                        string id = m.Groups["ID"].Value;
                        // The WMI object path escapes each backslash as a pair. Each pair becomes
                        // '#', the text is lowercased and prefixed with the Win32 device
                        // namespace, and the fixed GUID suffix is appended. For example, an ID
                        // written as A\\B\\C becomes \\?\a#b#c followed by that suffix.
                        string inNTPath = @"\\?\" + id.Replace("\\\\", "#").ToLower() + "#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
                        pRetVal = openMixerByPath(inNTPath, ref DEV_INST);
                        // Only the first matching device is tried, whatever the open returns.
                        break; //stop searching once done
                    }
                }
            }

            return pRetVal;
        }

        // Check connection and update state
        private void checkConnection()
        {
            // While not connected, up to ten open attempts 50 ms apart try to load calibration and
            // start the monitor. While connected, up to ten temperature reads 50 ms apart look for
            // a missing device. StateChangedEvent fires once at the end, and only if stateChanged
            // was set.
            bool stateChanged = false;
            int pRetVal = 0;

            // look to see if it is connected
            if ((ExtMixState == ExternalMixerState.NotConnected) || (ExtMixState == ExternalMixerState.UnknownState))
            {
                // try to connect - maybe it just got plugged in
                // try 10 times
                for (int idx = 0; idx < 10; idx++)
                {
                    // Each attempt enumerates WMI again, so a device that appears between attempts
                    // is still found.
                    pRetVal = openMixer_ByPath();
                    try
                    {
                        if (pRetVal == PHOENIX_ERROR_OK)
                        {
                            ledErrorOff();
                            ledBusyOn();
                            // The temperature is read first so the temperature corrections have a
                            // value. The info file comes next because it sets m_XmlFileFormat,
                            // Model, Serial and the calibration time, which choose the branch
                            // below, drive the IF path and PLL checks and name the cache files.
                            readMixerTemperature();

                            // read the mixer information
                            getAndParseExtMixInfoRev2();

                            // Format 2.0 and later provides combined XML files, older formats need the individual vectors
                            if (m_XmlFileFormat >= 2.0)
                            {
                                // The combined file must load before the auxiliary file, because
                                // both use Serial and CalibrationDateTime from the info file. It
                                // also sets m_CombinedXmlFileProvided, which switches the
                                // correction methods to the combined tables.
                                GetAndParseDualConversionFile();
                                String version = "";
                                // Fills version from the firmware. A failed read still leaves the
                                // decoded buffer text in version.
                                getFWAlphaVersion(ref version);

                                // A.1 firmware doesn't support the Aux If file, check for that
                                if (version != null && version.IndexOf("A.1") != 0)
                                {
                                    // IndexOf returns 0 only when the version starts with that
                                    // text. Every other version loads the auxiliary file,
                                    // including one that contains the text later on.
                                    GetAndParseAuxIfCorrections();
                                }
                            }
                            else
                            {
                                // The order is required: getAndParseTargetVoltages sets
                                // m_NumRFPoints, which sizes the frequency, correction and
                                // harmonic arrays read after it.
                                getAndParseTargetVoltages();
                                getAndParseRfFrequencies();
                                getAndParseRfCorrections();
                                getAndParseIFCorrections();
                                getAndParseHarmonics();
                            }

                            // Both checks depend on the model string from the info file, so they
                            // run only for models that list IF paths.
                            if (HasMultipleIFPaths)
                            {
                                ReadIFPath();
                            }

                            if (HasPLL)
                            {
                                ReadPLLEnabled();
                                ReadPLLFrequencyMHz();
                            }

                            // turn this on so we can detect when the state changes to Connected
                            triggerAlarm();

                            // Start the LO power monitor
                            m_LOMonitor = new LOPowerMonitor(DEV_INST);
                            // A new monitor is made on every successful connect and bound to the
                            // current handle. Its two events are relayed through this class's
                            // LO-lost and condition events.
                            m_LOMonitor.LOPowerChange += new LOPowerMonitor.LOPowerHandler(fireLOLostEvent);
                            m_LOMonitor.ConditionChanged += new LOPowerMonitor.ConditionChangedHandler(fireConditionChangedEvent);
                            // The threshold comes from the info file, and the monitor starts only
                            // after it is set.
                            this.setAlarmThreshold(m_LOConnectedThreshold);
                            m_LOMonitor.Start();

                            ledBusyOff();
                            // The state becomes Connected, not AlignedAndReady, so the correction
                            // queries keep returning 0 until readyForUse is called.
                            ExtMixState = ExternalMixerState.Connected;
                            stateChanged = true;

                            break;
                        }

                        else if (pRetVal == PHOENIX_WARNING_UNSUPPORTED_FIRMWARE)
                        {
                            // This is experimental...
                            ledErrorOff();
                            // The unsupported-firmware branch loads the separate-file vectors and
                            // the positional info layout. It skips the IF corrections, the IF path
                            // and PLL reads and the LO monitor. Target voltages again come first
                            // so that m_NumRFPoints sizes the arrays that follow.
                            ledBusyOn();
                            readMixerTemperature();

                            // to parse target volts
                            getAndParseTargetVoltages();
                            getAndParseRfFrequencies();
                            getAndParseRfCorrections();
                            getAndParseHarmonics();
                            getAndParseExtMixInfoRev1();

                            ledBusyOff();
                            ExtMixState = ExternalMixerState.Connected;
                            stateChanged = true;

                            break;
                        }

                        else
                        {
                            // A failed open sets NotConnected and the loop tries again after the
                            // sleep. stateChanged is never set here, so going from UnknownState to
                            // NotConnected raises no event.
                            ExtMixState = ExternalMixerState.NotConnected;
                        }
                    }
                    catch
                    {
                        // A mixer whose files can't be parsed is closed again, so the next attempt
                        // opens it afresh.
                        closeMixer();
                        throw;
                    }

                    // The 50 ms pause between the ten attempts gives a freshly plugged device
                    // roughly half a second to answer.
                    System.Threading.Thread.Sleep(50);
                }
            }
            else // Reading Temp to determine actual state of device
            {
                // Any result other than device-not-present, success included, just waits and reads
                // again, so a present mixer is read ten times on each check.
                for (int idx = 0; idx < 10; idx++)
                {
                    pRetVal = this.readMixerTemperature();
                    if (pRetVal == PHOENIX_ERROR_DEVICE_NOT_PRESENT)
                    {
                        if(m_LOMonitor != null)
                        {
                            // The monitor is stopped before the handle is released.
                            // ClearMixerInformation then resets the fields it covers to their
                            // defaults.
                            m_LOMonitor.Stop();
                        }
                        ExtMixState = ExternalMixerState.NotConnected;
                        closeMixer();
                        stateChanged = true;

                        ClearMixerInformation();
                        break;
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }

            if (stateChanged == true)
            {
                fireStateChangeEvent();
            }
        }

        // so we can check to make sure we are ready to begin alignment
        public bool readyForAlign()
        {
            // True only in AlignedAndReady. AlignableState below also accepts Connected.
            bool result = false;

            if (ExtMixState == ExternalMixerState.AlignedAndReady)
            {
                result = true;
            }

            return result;
        }

        public bool AlignableState
        {
            get
            {
                return (ExtMixState == ExternalMixerState.AlignedAndReady) || (ExtMixState == ExternalMixerState.Connected);
            }
        }

        // using this public method, we can tell the software to declare it ready for use
        public void readyForUse()
        {
            // Only Connected is promoted, and any other state is left unchanged. Within this
            // class, only the unplug branch of checkConnection moves the state back from
            // AlignedAndReady.
            if (ExtMixState == ExternalMixerState.Connected)
            {
                ExtMixState = ExternalMixerState.AlignedAndReady;
            }
        }

        // Calibration date/time formatted as MMddyy-HHmmss, or null if it could not be parsed
        public string CalibrationDateTime
        {
            get
            {
                // The value is parsed once and cached. ClearMixerInformation resets the cache to
                // null, so the next mixer's time is parsed afresh. Three attempts run in order: an
                // exact pattern under a fixed culture, a general parse with that culture, then a
                // parse with the current thread's culture.
                if (m_CalDateTimeFileFormat == null)
                {
                    DateTime result;
                    bool couldParse = false;

                    CultureInfo calDateCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-MY");
                    if (DateTime.TryParseExact(m_CalibrationDateTime, "dMMyyyy h:mm:ss tt", calDateCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out result))
                    {
                        couldParse = true;
                    }
                    else if (DateTime.TryParse(m_CalibrationDateTime, calDateCulture.DateTimeFormat, System.Globalization.DateTimeStyles.None, out result))
                    {
                        couldParse = true;
                    }
                    else if (DateTime.TryParse(m_CalibrationDateTime, System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat, System.Globalization.DateTimeStyles.None, out result))
                    {
                        couldParse = true;
                    }

                    if (couldParse)
                    {
                        // MMddyy-HHmmss gives month, day, two-digit year, a dash and 24-hour time
                        // with no separators, so the result can go inside the cached correction
                        // file names.
                        m_CalDateTimeFileFormat = result.ToString("MMddyy-HHmmss");
                    }
                }

                return m_CalDateTimeFileFormat; // may still be null
            }
        }

        // formatted date, or the raw date if it could not be parsed
        public string CalibrationTimeStamp 
        {
            get
            {
                // Reading this property does not start parsing. It shows the formatted value only
                // after CalibrationDateTime has been read, which the combined and auxiliary loads
                // do while connecting.
                if (m_CalDateTimeFileFormat != null) return m_CalDateTimeFileFormat;
                return m_CalibrationDateTime;
            }
        }
        
        // target detector voltages
        public Double[] TargetDetectorVoltages
        {
            get
            {
                // Returns the array itself, so callers share it with the class. Each load replaces
                // it with a new array rather than updating it.
                return m_TargetVoltages;
            }
        }

        //RF freqs
        public Double[] RfFrequencies
        {
            get
            {
                // Values are in GHz: the combined load divides Hz by 1e9, and the separate-file
                // search compares them with a frequency divided by 1e9.
                return m_RfFrequencies;
            }
        }
                
        public Double LOConnectedThreshold
        {
            get
            {
                // Read from the info file and written to the device as its alarm threshold when
                // connecting. The positional Rev1 info parser sets it to a fixed value.
                return m_LOConnectedThreshold;
            }
        }
        
        //Latest temperature read from the mixer
        public Double LatestMixerTemperature
        {
            get
            {
                // Updated only by readMixerTemperature. The device reports an int, which is
                // widened to double here.
                return m_LatestMixerTemperature;
            }
        }
              
        public Double RealignmentTemperatureInterval
        {
            get
            {
                return this.m_RealignmentTemperatureInterval;
            }
        }

        public Double MinFrequency
        {
            get
            {
                // NaN until an info file with a CalFormatRev element supplies the limits, and NaN
                // again after ClearMixerInformation.
                return this.m_MinFrequency;
            }
        }

        public Double MaxFrequency
        {
            get
            {
                return this.m_MaxFrequency;
            }
        }

        public bool CombinedXmlFormatProvided
        {
            // True once GetAndParseDualConversionFile has built its tables, and false again after
            // ClearMixerInformation.
            get { return this.m_CombinedXmlFileProvided; }
        }

        public List<Phoenix3CorrectionVector> CorrectionList
        {
            // The live list, sorted with the vector type's own ordering, so callers share it with
            // the class.
            get { return this.m_CorrectionList; }
        }

        private int m_CorrectionHashCode;
        private bool m_CorrectionHashCodeSet = false;

        /// <summary>
        /// Hash of the list object itself, computed once and cached until ClearMixerInformation
        /// clears the flag. List&lt;T&gt; does not override GetHashCode, so a new list after
        /// reloading gives a new value, while changes to the same list do not. A null list returns
        /// 0 without caching.
        /// </summary>
        public int CorrectionHashCode
        {
            get
            {
                if (!this.m_CorrectionHashCodeSet)
                {
                    if (this.m_CorrectionList == null)
                    {
                        return 0;
                    }
                    this.m_CorrectionHashCode = this.m_CorrectionList.GetHashCode();
                    this.m_CorrectionHashCodeSet = true;
                }
                return this.m_CorrectionHashCode;
            }
        }

        /// <summary>
        /// Returns only the first correction vector's phase table: PhaseCorrections when
        /// negativeMixing is true, otherwise the positive-mixing phase table. Returns null when no
        /// combined file was loaded or it had no rows.
        /// </summary>
        public List<Tuple<double, double>> GetPhaseCorrections(bool negativeMixing)
        {
            if (!this.m_CombinedXmlFileProvided || this.m_CorrectionList.Count == 0)
            {
                return null;
            }
            else
            {
                //the first correction vector is used as a representative sample
                return negativeMixing ? this.m_CorrectionList[0].PhaseCorrections : this.m_CorrectionList[0].PositiveMixPhaseCorrections;
            }
        }

        /// <summary>
        /// Harmonics are matched as negative numbers, so +3 and -3 both find the band of -3. If
        /// there is no match, the loop stops with index equal to m_NumHarmonics, and the check below
        /// resets it to the first band.
        /// </summary>
        public int MixerBandIndex(int harmArg)
        {
            int index = 0;

            // Only each band's first harmonic entry is compared. For example, with bands starting
            // at -2 and -3, an argument of 3 becomes -3 and returns 1.
            if (harmArg > 0)
            {
                harmArg = -harmArg;
            }

            for (index = 0; index < m_NumHarmonics; index++)
            {
                if (harmArg == m_Harmonics[m_HarmonicStartIndexes[index]])
                {
                    break;
                }
            }

            if (index >= m_NumHarmonics)
            {
                index = 0;
            }

            return index;
        }
        
        public Keysight.SAPhysics.ExternalMixing.CorrectionInfo[] GetAuxIfOutput()
        {
            // Returns null when no mixer is open or the model offers no IF path choice, and an
            // empty array when no auxiliary rows were read.
            if (ExtMixState == ExternalMixerState.NotConnected || ExtMixState == ExternalMixerState.UnknownState || this.HasMultipleIFPaths == false)
            {
                return null;
            }

            if (m_RawAuxIfCorrectionList == null || m_RawAuxIfCorrectionList.Count == 0)
            {
                return new Keysight.SAPhysics.ExternalMixing.CorrectionInfo[0];
            }
            else
            {
                List<Keysight.SAPhysics.ExternalMixing.CorrectionInfo> auxIfOutput = new List<Keysight.SAPhysics.ExternalMixing.CorrectionInfo>();
                // Reads the calculated list, not the raw list checked above. Each output carries
                // the vector's RF and harmonic, with its IF points converted from MHz to Hz, so
                // 322 becomes 322e6.
                foreach (Phoenix3CorrectionVector vector in this.m_AuxIfCorrectionList)
                {
                    Keysight.SAPhysics.ExternalMixing.CorrectionInfo temp = new Keysight.SAPhysics.ExternalMixing.CorrectionInfo();
                    temp.RfFrequency = vector.RfFrequency;
                    temp.Harmonic = vector.Harmonic;
                    temp.IfFrequencies = vector.AuxIfCorrections.Select(entry => { return entry.Item1 * Math.Pow(10.0, 6); } ).ToArray();
                    temp.MagnitudeCorrections = vector.AuxIfCorrections.Select(entry => { return entry.Item2; } ).ToArray();
                    // Phase values come from the vector's own phase list, which can differ in
                    // length and IF grid from the magnitude list.
                    temp.PhaseCorrections = vector.AuxIfPhaseCorrections.Select(entry => { return entry.Item2; }).ToArray();

                    auxIfOutput.Add(temp);
                }

                return auxIfOutput.ToArray();
            }
        }
        
        /// <summary>
        /// freqArg is the RF in Hz and ifFrequency the IF in Hz. For the combined tables the IF is
        /// floored to whole MHz, so the default 322.5e6 selects the 322 table. Returns 0 unless the
        /// state is AlignedAndReady.
        /// </summary>
        public double RfCorrectionAtFreq(double freqArg, int harmArg, double ifFrequency = 322.5e6, bool negativeMixing = true)
        {
            double returnVal = 0;

            if (ExtMixState == ExternalMixerState.AlignedAndReady)
            {
                if (!CombinedXmlFormatProvided)
                {
                    // Separate-file path: finds the band of the harmonic, clamps to the band's
                    // first or last correction outside its RF range, and interpolates linearly
                    // between table points inside it.
                    int index = MixerBandIndex(harmArg);
                    double searchForFreq = freqArg / Math.Pow(10, 9);
                    double minBandFreq = m_RfFrequencies[m_HarmonicStartIndexes[index]];
                    double maxBandFreq = m_RfFrequencies[m_HarmonicStopIndexes[index]];

                    if (searchForFreq <= minBandFreq)
                    {
                        m_RfCorrectionAtFreq = m_RfCorrections[m_HarmonicStartIndexes[index]];
                    }
                    else if (searchForFreq >= maxBandFreq)
                    {
                        m_RfCorrectionAtFreq = m_RfCorrections[m_HarmonicStopIndexes[index]];
                    }
                    else if ((searchForFreq > minBandFreq) && (searchForFreq < maxBandFreq))
                    {
                        m_RfCorrectionAtFreq = m_RfCorrections[m_HarmonicStopIndexes[index]];

                        // The scan starts at the band's first point. Because searchForFreq is
                        // above that point, the greater-than case first fires at idx one or later,
                        // so idx - 1 stays in the band. For example, points at 60.0 and 62.0 GHz
                        // with corrections 1.0 and 2.0, searched at 61.0, give 2.0 + (1.0 - 2.0) *
                        // (61 - 62) / (60 - 62) = 1.5.
                        for (int idx = m_HarmonicStartIndexes[index]; idx <= m_HarmonicStopIndexes[index]; idx++)
                        {
                            if (m_RfFrequencies[idx] == searchForFreq)
                            {
                                m_RfCorrectionAtFreq = m_RfCorrections[idx];
                                break;
                            }
                            else if (m_RfFrequencies[idx] > searchForFreq)
                            {
                                m_RfCorrectionAtFreq = m_RfCorrections[idx] + (m_RfCorrections[idx - 1] - m_RfCorrections[idx]) *
                                    (searchForFreq - m_RfFrequencies[idx]) / (m_RfFrequencies[idx - 1] - m_RfFrequencies[idx]);
                                break;
                            }
                        }
                    }
                    else
                    {
                        m_RfCorrectionAtFreq = 0;
                    }

                    // The result is also kept in m_RfCorrectionAtFreq, which holds the last
                    // separate-file result.
                    returnVal = m_RfCorrectionAtFreq;
                }
                else
                {
                    double requestedIF_MHz = 0.0;

                    /* For combined XML files, the RF corrections are 1st IF correction values at the selected IF center frequency.
                     * The 1st IF corrections cover +/- 550 MHz around each IF center frequency.
                    */

                    /* Determine the requested IF frequency in MHz */
                    requestedIF_MHz = Math.Floor(ifFrequency / Math.Pow(10, 6));

                    // Looks for an exact (harmonic, RF) match in the list, using the same ordering
                    // as its sort. A miss returns the bitwise complement of the insertion point.
                    int selectionIndex = m_CorrectionList.BinarySearch(new Phoenix3CorrectionVector(harmArg, freqArg));

                    if (selectionIndex < 0)
                    {
                        // The branches pick a single neighbour at either end of the list or of the
                        // harmonic's band, comparing harmonics by absolute value. They interpolate
                        // on RF between the two neighbours only when both belong to the same band.
                        int offsetIndex = ~selectionIndex; //next largest index not found
                        if (offsetIndex == m_CorrectionList.Count)
                        {
                            returnVal = this.GetIFCorrectionFromVector(m_CorrectionList[m_CorrectionList.Count - 1], requestedIF_MHz, requestedIF_MHz, negativeMixing, false); //RF is > largest normal
                        }
                        else if (offsetIndex == 0)
                        {
                            returnVal = this.GetIFCorrectionFromVector(m_CorrectionList[0], requestedIF_MHz, requestedIF_MHz, negativeMixing, false); //RF is < smallest normal
                        }
                        else if (Math.Abs(m_CorrectionList[offsetIndex].Harmonic) != Math.Abs(harmArg))
                        {
                            returnVal = this.GetIFCorrectionFromVector(m_CorrectionList[offsetIndex - 1], requestedIF_MHz, requestedIF_MHz, negativeMixing, false); //RF is > largest of its band
                        }
                        else if (Math.Abs(m_CorrectionList[offsetIndex - 1].Harmonic) != Math.Abs(harmArg))
                        {
                            returnVal = this.GetIFCorrectionFromVector(m_CorrectionList[offsetIndex], requestedIF_MHz, requestedIF_MHz, negativeMixing, false); //RF is < smallest of its band
                        }
                        else
                        {
                            Phoenix3CorrectionVector previousVector = m_CorrectionList[offsetIndex - 1];
                            Phoenix3CorrectionVector nextVector = m_CorrectionList[offsetIndex];
                            // Each neighbour is read at the same IF, and the two results are then
                            // interpolated at freqArg between their RF frequencies.
                            double previousVectorCorr = GetIFCorrectionFromVector(previousVector, requestedIF_MHz, requestedIF_MHz, negativeMixing, false);
                            double nextVectorCorr = GetIFCorrectionFromVector(nextVector, requestedIF_MHz, requestedIF_MHz, negativeMixing, false);
                            returnVal = MathFunctions.LinearInterpolate(previousVector.RfFrequency, previousVectorCorr, nextVector.RfFrequency, nextVectorCorr, freqArg);
                        }
                    }
                    else
                    {
                        returnVal = this.GetIFCorrectionFromVector(m_CorrectionList[selectionIndex], requestedIF_MHz, requestedIF_MHz, negativeMixing, false); //RF == one of the normal
                    }
                }
            }
            else
            {
                returnVal = 0.0;
            }

            return returnVal;
        }

        /// <summary>
        /// Resets the values a new mixer supplies to their defaults. Fields not set here keep their
        /// previous values, among them the correction list, the RF and harmonic arrays, the serial
        /// number and the dual-conversion Tc.
        /// </summary>
        private void ClearMixerInformation()
        {
            m_MinFrequency = double.NaN;
            m_MaxFrequency = double.NaN;
            m_RawAuxIfCorrectionList = new List<Phoenix3CorrectionVector>();
            m_AuxIfCorrectionList = new List<Phoenix3CorrectionVector>();
            m_DetectorTc = 0;
            m_MixerTc = 0;
            m_AttenuatorRange = 0xFFF; //4095
            m_AttenuatorInitialSetting = 0x352; //850
            // One band until a harmonics table is read.
            m_NumHarmonics = 1;
            m_DefaultLOTargetVoltage = -0.3;
            m_CombinedXmlFileProvided = false;
            m_CorrectionHashCodeSet = false;
            m_Model = String.Empty;
            m_CalDateTimeFileFormat = null;
            // A format of 0 sends the next connection down the separate-file branch unless the
            // info file supplies a revision.
            m_XmlFileFormat = 0;
            m_IFPath = ExternalMixerIFPath.Normal;
            m_PLLEnabled = false;
        }

        /// <summary>
        /// Thin alias for SearchForIfCorrValue, used by the row interpolation. With interpIfNeeded
        /// false it returns the exact entry or the next larger one, clamped to the ends of the
        /// list.
        /// </summary>
        private static double GetRawIFCorrectionFromVector(List<Tuple<double, double>> vector, Double if_MHz, bool interpIfNeeded = false)
        {
            return SearchForIfCorrValue(vector, if_MHz, interpIfNeeded);
        }

        /// <summary>
        /// Picks the table keyed by the floor of refIf_MHz and searches it at if_MHz. The tables
        /// are built only under the values in IFVALUES_MHZ, so refIf_MHz must floor to one of them.
        /// On the Dual path the IF is ignored and the vector's single dual-conversion value is
        /// returned.
        /// </summary>
        private Double GetIFCorrectionFromVector(Phoenix3CorrectionVector vector, Double if_MHz, double refIf_MHz, bool negativeMixing, bool interpIfNeeded = false)
        {
            if (negativeMixing)
            {
                if (this.m_IFPath != ExternalMixerIFPath.Dual)
                {
                    int key = (int)Math.Floor(refIf_MHz); 
                    return SearchForIfCorrValue(vector.Corrections[key], if_MHz, interpIfNeeded);
                }
                else
                {
                    return vector.DualConvPathRfCorrection;
                }
            }
            else
            {
                if (this.m_IFPath != ExternalMixerIFPath.Dual)
                {
                    int key = (int)Math.Floor(refIf_MHz);
                    return SearchForIfCorrValue(vector.PositiveMixCorrections[key], if_MHz, interpIfNeeded);
                }
                else
                {
                    return vector.DualConvPathRfPosMixCorrection;
                }
            }
        }

        private static double SearchForIfCorrValue(List<Tuple<double, double>> ifCorrs, Double if_MHz, bool interpIfNeeded)
        {
            // An empty table gives 0 rather than an error.
            if (ifCorrs.Count == 0) return 0.0;

            double retVal;
            // The parsers sort each list by IF, and this binary search with the vector type's
            // tuple comparer depends on that order. The probe carries 0 as its correction.
            int indxIfFound = ifCorrs.BinarySearch(new Tuple<Double, Double>(if_MHz, 0.0), Phoenix3CorrectionVector.TupleComparer);
            if (indxIfFound < 0)
            {
                // get next larger index
                int offsetIndex = ~indxIfFound;
                if (offsetIndex == ifCorrs.Count)
                {
                    // all entries are smaller than what we're searching for, so return the last one
                    retVal = ifCorrs[offsetIndex - 1].Item2;
                }
                else if (offsetIndex == 0)
                {
                    //the next largest index is the smallest IF/RF entry so return it
                    retVal = ifCorrs[0].Item2;
                }
                else
                {
                    // Between two entries, interpolation is used only when requested; otherwise
                    // the next larger entry is returned. For example, entries at 300 and 350 MHz
                    // searched at 320 without interpolation return the 350 entry's value.
                    if (interpIfNeeded)
                    {
                        retVal = MathFunctions.LinearInterpolate(ifCorrs[offsetIndex - 1].Item1, ifCorrs[offsetIndex - 1].Item2,
                            ifCorrs[offsetIndex].Item1, ifCorrs[offsetIndex].Item2, if_MHz);
                    }
                    else
                    {
                        retVal = ifCorrs[offsetIndex].Item2;
                    }
                }
            }
            else
            {
                retVal = ifCorrs[indxIfFound].Item2;
            }

            return retVal;
        }

        /// <summary>
        /// For every combined vector and every IF center in IFVALUES_MHZ, builds negative- and
        /// positive-mixing tables spanning the center plus or minus 550 MHz. Each entry holds the
        /// correction at that IF for the LO that the vector's RF implies at the center,
        /// interpolated across neighbouring RF rows of the same harmonic. Any exception abandons
        /// the work, and CopyDefaultIfCorrections rebuilds every table from each vector's own raw
        /// values.
        /// </summary>
        private void CalculateActualIfCorrections()
        {
            try
            {
                // Loop by vector, so we can get the raw 1st IF values once.
                // IFVALUES_MHZ is the list of 1st IF center frequency options
                for (int idx = 0; idx < m_CorrectionList.Count; idx++)
                {
                    Phoenix3CorrectionVector currentVector = m_CorrectionList[idx];
                    currentVector.Corrections = new Dictionary<int, List<Tuple<Double, double>>>();
                    currentVector.PositiveMixCorrections = new Dictionary<int, List<Tuple<Double,double>>>();

                    foreach (int ifVal in IFVALUES_MHZ)
                    {
                        // For example, the 322 MHz center covers -228 to 872 MHz.
                        double targetMinIf = ifVal - 550;
                        double targetMaxIf = ifVal + 550;
                        // Need to find IF start position in m_HarmonicStartIndex
                        int indx = -1;
                        // Finds the band whose first harmonic equals this vector's harmonic. Its
                        // start and stop rows, clamped to the list bounds, limit the row search.
                        for (int idx2 = 0; idx2 < m_HarmonicStartIndexes.Length; idx2++)
                        {
                            if (m_Harmonics[m_HarmonicStartIndexes[idx2]] == currentVector.Harmonic)
                            {
                                indx = idx2;
                                break;
                            }
                        }
                        int minRowIndex = Math.Max(0, m_HarmonicStartIndexes[indx]);
                        int maxRowIndex = Math.Min(m_CorrectionList.Count - 1, m_HarmonicStopIndexes[indx]);

                        for (int passIndx = 0; passIndx < 2; passIndx++) //first interate normal to negative IF condition, second is positive
                        {
                            SortedDictionary<int, double> interpValues = new SortedDictionary<int, double>();

                            List<Tuple<double, double>> ifFreqVector;
                            bool negativeMixing;
                            switch (passIndx)
                            {
                                case 0:
                                    // Pass 0 reads the negative-mixing raw list and pass 1 the
                                    // positive-mixing one.
                                    ifFreqVector = currentVector.RawCorrections;
                                    negativeMixing = true;
                                    break;
                                default:
                                    ifFreqVector = currentVector.RawPositiveMixCorrections;
                                    negativeMixing = false;
                                    break;
                            }

                            if (ifFreqVector.Count > 0)
                            {
                                // get single value at the IF center frequency
                                double interpVal1stIf = SearchForIfCorrValue(ifFreqVector, ifVal, true);

                                // Store that one for first interpValues
                                interpValues[ifVal] = interpVal1stIf;

                                // Then interpolate the lower ones till we hit the targetIF
                                // or we fall outside the Start and Stop indexes for this given Harmonic
                                int searchForIndx = ifVal;
                                // The walk in both directions starts at the center's own index if
                                // it is present, otherwise at the next larger IF point. The
                                // center's value itself is interpolated within this row and stored
                                // first.
                                var searchIndx = ifFreqVector.BinarySearch(new Tuple<Double, Double>(searchForIndx, 0.0), Phoenix3CorrectionVector.TupleComparer);
                                if (searchIndx < 0)
                                {
                                    // Use the next larger index in this case
                                    searchIndx = ~searchIndx;
                                }

                                // For example, with the 322 center and an RF of 60e9, negative
                                // mixing gives an LO of 60.322e9 and positive mixing gives
                                // 59.678e9.
                                int freqSign = negativeMixing ? 1 : -1;
                                //RF CALCULTAIONS ARE BASED ON IF = LO + RF (LSB).  For positive mixing, IF = LO - RF, therefore the freqSign is negative to reverse the upper and lower side bands
                                double loFrequency = (ifVal * 1e6 * freqSign) + currentVector.RfFrequency;

                                // Fills interpValues outward from searchIndx. The LO stays fixed,
                                // so each IF point reads the rows whose RF plus that IF comes back
                                // to it.
                                FindDesignatedIfCorrections(idx, m_CorrectionList, targetMinIf, targetMaxIf, minRowIndex, maxRowIndex, interpValues, searchIndx, freqSign, loFrequency, ExternalMixerIFPath.Normal, false);
                            }

                            switch (passIndx)
                            {
                                default:
                                    // Pass 0 goes to Corrections through the default label and
                                    // pass 1 to PositiveMixCorrections. An empty raw list still
                                    // adds an empty table under this center.
                                    currentVector.Corrections.Add(ifVal, interpValues.Select(kv => Tuple.Create((Double)kv.Key, kv.Value)).ToList());
                                    break;
                                case 1:
                                    currentVector.PositiveMixCorrections.Add(ifVal, interpValues.Select(kv => Tuple.Create((Double)kv.Key, kv.Value)).ToList());
                                    break;
                            }                           
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Tables built so far are discarded, because CopyDefaultIfCorrections recreates
                // both dictionaries on every vector.
                PhysicsTrace.TraceException("ExternalMixerUSBMonitor: CalculateActualIfCorrection()", e);
                CopyDefaultIfCorrections();
            }
        }
        /// <summary>
        /// Walks row i's IF grid downward and then upward from ifIndex, asking CalcIfCorrPoint for
        /// each point's value at the fixed loFrequency. The row found for one point carries into
        /// the next through currentIdx, and each direction restarts at row i. A walk stops at the
        /// end of the grid, when CalcIfCorrPoint finds no usable row, or just after storing a point
        /// beyond targetMinIf or targetMaxIf, so one point past each limit is kept.
        /// </summary>
        private void FindDesignatedIfCorrections(int i, List<Phoenix3CorrectionVector> correctionVectors, double targetMinIf, double targetMaxIf, int minRowIndex, int maxRowIndex, SortedDictionary<int, double> interpValues, int ifIndex, int freqSign, double loFrequency, ExternalMixerIFPath ifPath, bool phaseCalculation)
        {
            /* This function iterates up and down from the ifValue to meet the desired screen IF display range
             * We do not perform any interpolation if the value is already available!
             */
            int originalIfIndex = ifIndex;
            int currentIdx = i;
            
            //Lock in the correct mixing sign and value type
            List<Tuple<double, double>> valueVector;
            // Only this list's IF values are used, as the grid to step through. The stored values
            // come from whichever rows CalcIfCorrPoint picks.
            if(phaseCalculation)
            {
                valueVector = freqSign == 1 ? correctionVectors[i].PhaseCorrections : correctionVectors[i].PositiveMixPhaseCorrections;
            }
            else
            {
                valueVector = freqSign == 1 ? correctionVectors[i].RawCorrections : correctionVectors[i].RawPositiveMixCorrections;
            }

            bool done = false;
            while (!done)
            {
                ifIndex--;
                if (ifIndex < 0)
                {
                    break;
                }
                else
                {
                    int nextIf = (int)valueVector[ifIndex].Item1;
                    // freqSign times searchDirection gives the row step. With negative mixing, a
                    // lower IF needs a higher RF to keep the same LO, so rows move forward;
                    // positive mixing reverses this.
                    if (!CalcIfCorrPoint(interpValues, correctionVectors, freqSign, 1, loFrequency, minRowIndex, maxRowIndex, ref currentIdx, nextIf, ifPath, phaseCalculation))
                    {
                        done = true;
                    }
                    if (nextIf < targetMinIf)
                    {
                        done = true;
                    }
                }
            }

            done = false;
            ifIndex = originalIfIndex;
            currentIdx = i;
            while (!done)
            {
                ifIndex = ifIndex + 1;
                if (ifIndex > (valueVector.Count - 1))
                {
                    break;
                }
                else
                {
                    int nextIf = (int)valueVector[ifIndex].Item1;
                    // Going up reverses the row step used on the way down.
                    if (!CalcIfCorrPoint(interpValues, correctionVectors, freqSign, -1, loFrequency, minRowIndex, maxRowIndex, ref currentIdx, nextIf, ifPath, phaseCalculation))
                    {
                        done = true;
                    }
                    if (nextIf > targetMaxIf)
                    {
                        done = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds m_AuxIfCorrectionList from the raw auxiliary rows. For each row and each of its
        /// IF points, RF plus IF is treated as a fixed LO, and a table over the row's whole IF
        /// range is filled by interpolating across rows of the same harmonic. Each output vector
        /// takes that sum as its RF and is skipped if the same sum and harmonic were done before.
        /// On any exception, the calculated list is replaced by plain copies of the raw rows.
        /// </summary>
        private void CalculateActualAuxIfCorrections()
        {
            try
            {
                List<Tuple<Double, int>> calculatedAuxFreqHarms = new List<Tuple<double, int>>(); //keep track of the combination used for each harmonic so we don't repeat those calcs

                for (int i = 0; i < m_RawAuxIfCorrectionList.Count; i++)
                {
                    Phoenix3CorrectionVector currentVector = m_RawAuxIfCorrectionList[i];
                    currentVector.Corrections = new Dictionary<int, List<Tuple<double, double>>>();
                    currentVector.PositiveMixCorrections = new Dictionary<int, List<Tuple<Double, double>>>();

                    int auxMinIndex = -1;
                    int auxMaxIndex = -1;
                    // Finds the first run of rows with this row's harmonic: the first matching
                    // index, and the index just before the next different harmonic. A run that
                    // reaches the end of the list stops at the last row. For example, harmonics
                    // -2, -2, -3, -3, -3 give rows 2 to 4 for the third row.
                    for(int j = 0; j < m_RawAuxIfCorrectionList.Count; j++)
                    {
                        if(auxMinIndex == -1 && m_RawAuxIfCorrectionList[j].Harmonic == currentVector.Harmonic)
                        {
                            auxMinIndex = j;
                        }

                        if(auxMaxIndex == -1 && auxMinIndex != -1 && m_RawAuxIfCorrectionList[j].Harmonic != currentVector.Harmonic)
                        {
                            auxMaxIndex = j-1;  //Row Index ends before start of next harmonic
                            break;
                        }
                    }

                    if(auxMaxIndex == -1)
                    {
                        auxMaxIndex = m_RawAuxIfCorrectionList.Count - 1;
                    }
                                        
                    if(auxMinIndex > 0 && currentVector.RfFrequency < m_RawAuxIfCorrectionList[auxMinIndex-1].RfFrequency)
                    {
                        //Hack to skip the below code for the else case when RF lower than current band (usually near band cross-over)
                        //this is an edge case that isn't necessary for accuracy
                        //and resolves a crash that was encountered with some corner cases
                        continue;
                    }
                    
                    for (int j = 0; j < currentVector.RawCorrections.Count; j++)
                    {
                        int onIf = (int)currentVector.RawCorrections[j].Item1;
                        // For example, IF point 500 on a row at 60e9 gives 60.5e9. That sum is the
                        // key for the skip check and the RF of the new vector.
                        double onRfHz = (onIf * Math.Pow(10.0, 6)) + currentVector.RfFrequency;
                        int freqSign = 1;    //always normal mixing for this stage

                        // Tuple equality compares values, so Contains finds an earlier pair with
                        // the same sum and harmonic.
                        if (calculatedAuxFreqHarms.Contains(new Tuple<Double, int>(onRfHz, currentVector.Harmonic)))
                        {
                            //already calculated the corrections at this point
                            continue;
                        }
                        
                        // The row's own lowest and highest IF points bound the walk, and the row's
                        // own value seeds the point itself.
                        int minIfVal = (int)currentVector.RawCorrections[0].Item1;
                        int maxIfVal = (int)currentVector.RawCorrections[currentVector.RawCorrections.Count - 1].Item1;

                        SortedDictionary<int, double> interpValues = new SortedDictionary<int, double>();
                        interpValues[onIf] = currentVector.RawCorrections[j].Item2;

                        FindDesignatedIfCorrections(i, m_RawAuxIfCorrectionList, minIfVal, maxIfVal, auxMinIndex, auxMaxIndex, interpValues, j, freqSign, onRfHz, ExternalMixerIFPath.Auxiliary, false);

                        Phoenix3CorrectionVector temp = new Phoenix3CorrectionVector(currentVector.Harmonic, onRfHz);
                        temp.AuxIfCorrections = interpValues.Select(kv => Tuple.Create((Double)kv.Key, kv.Value)).ToList();
                        // Phase values are copied from the raw row as they are, without the
                        // cross-row step.
                        temp.AuxIfPhaseCorrections = m_RawAuxIfCorrectionList[i].PhaseCorrections;
                        
                        m_AuxIfCorrectionList.Add(temp);
                        calculatedAuxFreqHarms.Add(new Tuple<Double, int>(onRfHz, currentVector.Harmonic));
                    }               
                }
            }

            catch (Exception e)
            {
                PhysicsTrace.TraceException("ExternalMixerUSBMonitor: CalculateActualAucIfCorrections", e);
                try
                {
                    // The fallback uses each raw row's values as measured, keyed by the raw RF
                    // rather than a sum. An exception here is swallowed and leaves the list with
                    // whatever it holds at that point.
                    m_AuxIfCorrectionList = new List<Phoenix3CorrectionVector>();
                    foreach (Phoenix3CorrectionVector vector in m_RawAuxIfCorrectionList)
                    {
                        Phoenix3CorrectionVector temp = new Phoenix3CorrectionVector(vector.Harmonic, vector.RfFrequency);
                        temp.AuxIfCorrections = vector.RawCorrections;
                        temp.AuxIfPhaseCorrections = vector.PhaseCorrections;
                        m_AuxIfCorrectionList.Add(temp);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds the value at IF nextIf that belongs to loFrequency. Each row's sum is nextIf times
        /// 1e6 times freqSign plus the row's RF. rowIndex moves by freqSign times searchDirection
        /// within the row range until this row's sum is at or below the LO and the next row's sum
        /// is above it. Returns false only when the sum overshoots and no row after rowIndex is in
        /// range, which ends the caller's walk.
        /// </summary>
        private static bool CalcIfCorrPoint(SortedDictionary<int, double> interpValues, List<Phoenix3CorrectionVector> corrVectors, int freqSign, int searchDirection, Double loFrequency, int minRowIndex, int maxRowIndex, ref int rowIndex, int nextIf, ExternalMixerIFPath ifPath, bool phaseCorrections)
        {
            double rfFreq = (nextIf * 1e6 * freqSign) + corrVectors[rowIndex].RfFrequency;

            while (rowIndex + (freqSign * searchDirection) + 1 <= maxRowIndex && rowIndex + (freqSign * searchDirection) >= minRowIndex)
            {
                // For example, an LO of 60.322e9 and a nextIf of 300, with rows at 60.0e9 and
                // 60.5e9, give sums of 60.300e9 and 60.800e9. These bracket the LO, so the loop
                // stops on the first row.
                if (rfFreq <= loFrequency && (nextIf * 1e6 * freqSign) + corrVectors[rowIndex + 1].RfFrequency > loFrequency)
                {
                    break;
                }

                rowIndex = rowIndex + (freqSign * searchDirection);
                rfFreq = (nextIf * 1e6 * freqSign) + corrVectors[rowIndex].RfFrequency;
            }

            if (rfFreq <= loFrequency)
            {
                int nextRowIndex = rowIndex + 1;
                if (nextRowIndex <= maxRowIndex && nextRowIndex >= minRowIndex)
                {
                    double rfFreq2 = (nextIf * 1e6 * freqSign) + corrVectors[nextRowIndex].RfFrequency;
                    List<Tuple<double, double>> rowCorrections = GetRawIfCorrectionList(corrVectors[rowIndex], freqSign, ifPath, phaseCorrections);
                    List<Tuple<double, double>> nextRowCorrections = GetRawIfCorrectionList(corrVectors[nextRowIndex], freqSign, ifPath, phaseCorrections);
                    // Interpolates on the row sums at loFrequency between the two rows' values at
                    // nextIf. In the example above that is between 60.300e9 and 60.800e9,
                    // evaluated at 60.322e9.
                    interpValues[nextIf] = MathFunctions.LinearInterpolate(rfFreq, GetRawIFCorrectionFromVector(rowCorrections, nextIf, false),
                                                                           rfFreq2, GetRawIFCorrectionFromVector(nextRowCorrections, nextIf, false), loFrequency);
                }
                else
                {
                    // With no next row in range, the current row's value at nextIf is used as it
                    // is.
                    List<Tuple<double, double>> rowCorrections = GetRawIfCorrectionList(corrVectors[rowIndex], freqSign, ifPath, phaseCorrections);
                    interpValues[nextIf] = GetRawIFCorrectionFromVector(rowCorrections, nextIf, false);
                }
                return true;
            }
            else
            {
                // The sum is above the LO. If the next step would leave the range, this row's
                // value stands. Otherwise the next row's value is used, and with no next row in
                // range the walk ends.
                if (rowIndex + (freqSign * searchDirection) < minRowIndex)
                {
                    List<Tuple<double, double>> rowCorrections = GetRawIfCorrectionList(corrVectors[rowIndex], freqSign, ifPath, phaseCorrections);
                    interpValues[nextIf] = GetRawIFCorrectionFromVector(rowCorrections, nextIf, false);
                    return true;
                }
                else
                {
                    int nextRowIndex = rowIndex + 1;
                    if (nextRowIndex <= maxRowIndex && nextRowIndex >= minRowIndex)
                    {
                        List<Tuple<double, double>> nextRowCorrections = GetRawIfCorrectionList(corrVectors[nextRowIndex], freqSign, ifPath, phaseCorrections);
                        interpValues[nextIf] = GetRawIFCorrectionFromVector(nextRowCorrections, nextIf, false);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Picks which list of a row to read. On the Normal path the choice depends on the mixing
        /// sign and the phase flag; on the Auxiliary path it is the row's only magnitude or phase
        /// list. Dual has no per-IF data and throws, and any other value returns the empty list
        /// created first.
        /// </summary>
        private static List<Tuple<double, double>> GetRawIfCorrectionList(Phoenix3CorrectionVector vector, int freqSign, ExternalMixerIFPath ifPath, bool phaseValues)
        {
            List<Tuple<double, double>> returnVal = new List<Tuple<double, double>>();

            switch (ifPath)
            {
                case ExternalMixerIFPath.Normal:
                    returnVal = (freqSign == 1) ? (!phaseValues ? vector.RawCorrections : vector.PhaseCorrections) : (!phaseValues ? vector.RawPositiveMixCorrections : vector.PositiveMixPhaseCorrections);
                    break;
                case ExternalMixerIFPath.Auxiliary:
                    returnVal = !phaseValues ? vector.RawCorrections : vector.PhaseCorrections;
                    break;
                case ExternalMixerIFPath.Dual:
                    throw new Exception("No raw corrections for Dual Conversion mode");
            }

            return returnVal;
        }

        /// <summary>
        /// Fallback that fills each vector's tables straight from its own raw lists, without
        /// interpolating across rows. For each IF center it takes the raw entry at or just below
        /// the center, then collects entries outward up to the first one at or past each end of the
        /// plus or minus 550 MHz window.
        /// </summary>
        private void CopyDefaultIfCorrections()
        {
            foreach (Phoenix3CorrectionVector vector in m_CorrectionList)
            {
                vector.Corrections = new Dictionary<int, List<Tuple<double, double>>>();
                vector.PositiveMixCorrections = new Dictionary<int, List<Tuple<double, double>>>();

                foreach (int ifVal in IFVALUES_MHZ)
                {
                    List<Tuple<double, double>> currentIFCorr = vector.RawCorrections;

                    double targetMinIf = ifVal - 550;
                    double targetMaxIf = ifVal + 550;


                    for (int passIndx = 0; passIndx < 2; passIndx++)
                    {
                        SortedDictionary<int, double> interpValues = new SortedDictionary<int, double>();
                        switch (passIndx)
                        {
                            case 0:
                                currentIFCorr = vector.RawCorrections;
                                break;
                            default:
                                currentIFCorr = vector.RawPositiveMixCorrections;
                                break;
                        }

                        // search for ifVal in currentIFCorr
                        int indx = currentIFCorr.BinarySearch(new Tuple<double, double>(ifVal, 0.0), Phoenix3CorrectionVector.TupleComparer);

                        if (indx < 0)
                        {
                            // When no entry lies at or below the center, the pass is skipped and
                            // that center gets no entry in this table.
                            indx = ~indx - 1; // use the next smallest index
                            if (indx < 0)
                            {
                                continue;
                            }
                        }

                        int indxFirst = indx;

                        int actualIf = (int)currentIFCorr[indxFirst].Item1;
                        interpValues.Add(actualIf, currentIFCorr[indx].Item2);

                        // For example, raw points every 100 MHz from 0 to 1000 with the 322 center
                        // start at 300, collect down to 0, and collect up to 900, the first point
                        // at or past 872.
                        while ((actualIf > targetMinIf))
                        {
                            indx--;

                            if (indx < 0)
                            {
                                break;
                            }

                            actualIf = (int)currentIFCorr[indx].Item1;
                            interpValues.Add(actualIf, currentIFCorr[indx].Item2);
                        }

                        indx = indxFirst;

                        actualIf = (int)currentIFCorr[indx].Item1;

                        while (actualIf < targetMaxIf)
                        {
                            indx++;

                            if (indx > currentIFCorr.Count - 1)
                            {
                                break;
                            }

                            actualIf = (int)currentIFCorr[indx].Item1;
                            interpValues.Add(actualIf, currentIFCorr[indx].Item2);
                        }

                        switch (passIndx)
                        {
                            case 0:
                                vector.Corrections.Add(ifVal, interpValues.Select(kv => Tuple.Create((Double)kv.Key, kv.Value)).ToList());
                                break;
                            default:
                                vector.PositiveMixCorrections.Add(ifVal, interpValues.Select(kv => Tuple.Create((Double)kv.Key, kv.Value)).ToList());
                                break;
                        }


                    }
                }
            }
        }

        // using this public method, we can get the 1st IF correction value after passed through the 2nd IF
        public double IFCorrectionAtIFFreq(double ifFreq, double ifRefFreq, double rfFreq, int harmonic, bool negativeMixing)
        {
            // Returns the IF correction at ifFreq relative to the reference IF, both in Hz, for
            // the given RF and harmonic. Returns 0 unless the state is AlignedAndReady.
            if (ExtMixState == ExternalMixerState.AlignedAndReady)
            {
                if (!CombinedXmlFormatProvided)
                {
                    /* 
                       Calculate IF Correction @ given IF Frequency from the IF corrections arrays,
                       interpolating between the provided points.
                    */
                    double minFreq;
                    double maxFreq;
                    // The separate-file path ignores rfFreq, harmonic and the reference IF. It
                    // interpolates the single IF table, which is kept in GHz, and clamps to the
                    // table's end points.
                    double searchForFreq = ifFreq / Math.Pow(10, 9);
                    minFreq = m_IFFrequencies[0];
                    maxFreq = m_IFFrequencies[m_NumIFPoints - 1];

                    if (searchForFreq <= minFreq)
                    {
                        m_IFCorrectionAtIFFreq = m_IFCorrections[0];
                    }
                    else if (searchForFreq >= maxFreq)
                    {
                        m_IFCorrectionAtIFFreq = m_IFCorrections[m_NumIFPoints - 1];
                    }
                    else if ((searchForFreq > minFreq) && (searchForFreq < maxFreq))
                    {
                        // search through the list of frequencies
                        for (int i = 1; i < m_NumIFPoints; i++)
                        {
                            if (m_IFFrequencies[i] == searchForFreq)
                            {
                                m_IFCorrectionAtIFFreq = m_IFCorrections[i];
                                break;
                            }
                            else if (m_IFFrequencies[i] > searchForFreq)
                            {
                                // For example, points at 0.3 and 0.4 GHz with corrections 0.2 and
                                // 0.6, searched at 0.35, give 0.6 + (0.2 - 0.6) * (0.35 - 0.4) /
                                // (0.3 - 0.4) = 0.4.
                                m_IFCorrectionAtIFFreq = m_IFCorrections[i] + (m_IFCorrections[i - 1] - m_IFCorrections[i]) * (searchForFreq - m_IFFrequencies[i]) / (m_IFFrequencies[i - 1] - m_IFFrequencies[i]);
                                break;
                            }
                        }
                    }
                    else
                    {
                        m_IFCorrectionAtIFFreq = 0;
                    }

                    return m_IFCorrectionAtIFFreq;
                }
                else
                {
                    /* For combined XML files, the IF correction is the difference between the 1st IF correction
                     * at the requested IF frequency and at the reference IF frequency, taken from the closest correction vector.
                    */

                    double requestedIF_MHz = 0.0;
                    double refIf_MHz = 0.0;

                    /* Determine the requested IF frequency in MHz */

                    requestedIF_MHz = Math.Floor(ifFreq / Math.Pow(10, 6));


                    Phoenix3CorrectionVector vector;

                    // Chooses one vector rather than interpolating between two. At the ends of the
                    // list or of the harmonic's band it uses the nearest in-band vector; otherwise
                    // it takes the closer RF neighbour, with ties going to the lower one.
                    int indx = m_CorrectionList.BinarySearch(new Phoenix3CorrectionVector(harmonic, rfFreq));

                    if (indx < 0)
                    {
                        // Use the next larger index in this case
                        indx = ~indx;

                        if (indx == 0)
                        {
                            // use first one
                            vector = m_CorrectionList[0];
                        }
                        else if (indx == m_CorrectionList.Count)
                        {
                            // fall out of range of the provided vectors, use the last one
                            vector = m_CorrectionList[indx - 1];
                        }
                        else if (Math.Abs(m_CorrectionList[indx].Harmonic) != Math.Abs(harmonic))
                        {
                            // beyond the last vector of its harmonic's band, use that one
                            vector = m_CorrectionList[indx - 1];
                        }
                        else if (Math.Abs(m_CorrectionList[indx - 1].Harmonic) != Math.Abs(harmonic))
                        {
                            // below the first vector of its harmonic's band, use that one
                            vector = m_CorrectionList[indx];
                        }
                        else
                        {
                            // determine which is closer, RF we are looking for or the closest match
                            double prevRf = m_CorrectionList[indx - 1].RfFrequency;
                            double nextRf = m_CorrectionList[indx].RfFrequency;

                            if (rfFreq - prevRf <= nextRf - rfFreq)
                            {
                                vector = m_CorrectionList[indx - 1];
                            }
                            else
                            {
                                vector = m_CorrectionList[indx];
                            }
                        }
                    }
                    else
                    {
                        vector = m_CorrectionList[indx];
                    }

                    //now determine the correction shift referenced to the current 1st IF (ifRefFreq)
                    refIf_MHz = Math.Floor(ifRefFreq / Math.Pow(10, 6));
                    
                    // Both values come from the table keyed by the reference IF, interpolated
                    // within it, so the result is 0 at the reference. For example, with a request
                    // of 350e6 and a reference of 322.5e6, the 322 table is read at 350 and at
                    // 322, and the second value is subtracted from the first. On the Dual path
                    // both calls return the same single value, so the result is always 0.
                    double oldIFCorr = GetIFCorrectionFromVector(vector, refIf_MHz, refIf_MHz, negativeMixing, true);
                    double newIFCorr = GetIFCorrectionFromVector(vector, requestedIF_MHz, refIf_MHz, negativeMixing, true);
                    //subtract value at first to obtain a normalized interpolated value.
                    return newIFCorr - oldIFCorr;
                }


            }
            else
            {
                return 0;
            }
        }

        // for getting temperature dependent correction to LO Drive Power
        public double MixerTempCorrection
        {
            // Scales the difference from the calibration temperature by the Tc for the current
            // path. For example, 35 against 25 with a Tc of 0.02 gives 0.2. The Dual path uses its
            // own Tc, which the info file can leave equal to the mixer Tc.
            get
            {
                double temperatureCorrection;
                if (this.IFPath == ExternalMixerIFPath.Dual)
                {
                    temperatureCorrection = (LatestMixerTemperature - m_CalibrationTemperature) * m_DualConvMixerTc;
                }
                else
                {
                    temperatureCorrection = (LatestMixerTemperature - m_CalibrationTemperature) * m_MixerTc; 
                }
                
                return temperatureCorrection;
            }
        }

        // for getting temperature dependent correction to LO Drive Power
        public double LoDetectorTempCorrection
        {
            get
            {
                // Same form using the detector Tc, which ClearMixerInformation resets to 0. This
                // stays 0 until an info file with a CalFormatRev element supplies one.
                return (LatestMixerTemperature - m_CalibrationTemperature) * m_DetectorTc;
            }
        }

        public Double[] Harmonics
        {
            get
            {
                return m_Harmonics;
            }
        }

        public string Model
        {
            get
            {
                return m_Model;
            }
        }

        /// <summary>
        /// Maps the model string from the info file to a MixerSelection value. Some pairs of model
        /// strings share one value, and any string not listed gives Model_Undefined.
        /// </summary>
        public MixerSelection MixerType
        {
            get
            {
                MixerSelection temp;
                switch (Model)
                {
                    case "M1970V-001": temp = MixerSelection.Model_M1970V_001; break;
                    case "M1970V-002": temp = MixerSelection.Model_M1970V_002; break;
                    case "M1970V-003": temp = MixerSelection.Model_M1970V_003; break;
                    case "M1970W-001": temp = MixerSelection.Model_M1970W_001; break;
                    case "M1970C-001": temp = MixerSelection.Model_M1970C_001; break;
                    case "M1970E-001": temp = MixerSelection.Model_M1970E_001; break;
                    case "M1970E-002": temp = MixerSelection.Model_M1970E_002; break;
                    case "M1971E-001":
                    case "M1971E-003":
                        temp = MixerSelection.Model_M1971E_001_M1971E_003; break;
                    case "M1971V-001":
                    case "M1971V-002":
                        temp = MixerSelection.Model_M1971V_001_M1971V_002; break;
                    case "M1971W-001":
                    case "M1971W-003":
                        temp = MixerSelection.Model_M1971W_001_M1971W_003; break;
                    default: temp = MixerSelection.Model_Undefined; break;
                }
                return temp;
            }
        }

        public string Serial
        {
            get
            {
                return m_Serial;
            }
        }

        //get attenuator initial setting 
        public UInt32 LoAttenDacReference
        {
            get
            {
                return this.m_AttenuatorInitialSetting;
            }
        }

        public int NumPoints
        {
            get
            {
                // Combined loads report the row count. Separate-file loads report one less than
                // the RF point count.
                if (m_CombinedXmlFileProvided)
                {
                    return m_NumRFPoints;
                }
                return m_NumRFPoints - 1;
            }
        }

        // get attenuator DAC maximum
        public UInt32 LoAttenDacMax
        {
            get
            {
                return 4095; //full scale is always the same
            }
        }

        // get attenuator DAC minimum
        public UInt32 LoAttenDacMin
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Only one model family, recognised by its name prefix, lists IF paths, with Normal first.
        /// Every other model gets an empty array, which makes HasMultipleIFPaths and HasPLL false.
        /// </summary>
        public ExternalMixerIFPath[] SupportedIFPaths
        {
            get
            {
                if (m_Model.StartsWith("M1971"))
                {
                    // Listing Normal first makes it the default option automatically
                    return new ExternalMixerIFPath[] { ExternalMixerIFPath.Normal, ExternalMixerIFPath.Dual, ExternalMixerIFPath.Auxiliary };
                }
                else
                {
                    return new ExternalMixerIFPath[] { };
                }
            }
        }

        public bool HasMultipleIFPaths
        {
            get { return this.SupportedIFPaths.Length != 0; }
        }

        /// <summary>
        /// With the lists above, HasPLL and HasMultipleIFPaths are true for exactly the same
        /// models.
        /// </summary>
        public bool HasPLL
        {
            get { return this.SupportedIFPaths.Contains(ExternalMixerIFPath.Dual); }
        }

        public ExternalMixerIFPath IFPath
        {
            set
            {
                // The path is sent only if the model supports it. For Normal the driver is sent
                // Auxiliary's enum value, and for Auxiliary it is sent Normal's. This matches the
                // swap in ReadIFPath, so a set followed by a read returns the same path. On
                // success m_IFPath is refreshed from the device; on failure it keeps its old
                // value.
                if (SupportedIFPaths.Contains(value))
                {
                    int retVal;

                    switch (value)
                    {
                        case ExternalMixerIFPath.Normal:
                            retVal = setIFPath((int)ExternalMixerIFPath.Auxiliary);
                            break;
                        case ExternalMixerIFPath.Auxiliary:
                            retVal = setIFPath((int)ExternalMixerIFPath.Normal);
                            break;
                        case ExternalMixerIFPath.Dual:
                            retVal = setIFPath((int)ExternalMixerIFPath.Dual);
                            break;
                        default:
                            retVal = PHOENIX_ERROR_INVALID_ARGUMENT;
                            break;
                    }

                    if(retVal == PHOENIX_ERROR_OK)
                    {
                        m_IFPath = ReadIFPath();
                    }
                    else
                    {
                        PhysicsTrace.PostToLog(EventLogEntryType.Error, "External mixer reported error trying to set IF path");
                        errorDetected();
                    }
                }
                else
                {
                    PhysicsTrace.PostToLog(EventLogEntryType.Warning, String.Format("Cannot set external mixer to unsupported IF path {0}", value));
                }
            }
            get
            {
                return m_IFPath;
            }
        }

        public double MaxAuxIfFrequency
        {
            get
            {
                if(this.SupportedIFPaths.Contains(ExternalMixerIFPath.Auxiliary))
                    return 4e9; //  4 GHz

                return double.NaN;
            }
        }
        
        public double MinAuxIfFrequency
        {
            get
            {
                if (this.SupportedIFPaths.Contains(ExternalMixerIFPath.Auxiliary))
                    return 0;

                return double.NaN;
            }
        }
        
        private ExternalMixerIFPath ReadIFPath()
        {
            int currentPath = 0;
            // Starts at Normal, which is also the result when the read fails or returns an unknown
            // code. m_IFPath is overwritten in every case, even after a failed read or when the
            // path is unsupported.
            ExternalMixerIFPath returnVal = ExternalMixerIFPath.Normal;

            if (this.getIFPath(ref currentPath) == PHOENIX_ERROR_OK)
            {
                switch (currentPath)
                {
                    case (int)ExternalMixerIFPath.Normal:
                        returnVal = ExternalMixerIFPath.Auxiliary;
                        break;
                    case (int)ExternalMixerIFPath.Auxiliary:
                        returnVal = ExternalMixerIFPath.Normal;
                        break;
                    case (int)ExternalMixerIFPath.Dual:
                        returnVal = ExternalMixerIFPath.Dual;
                        break;
                }

                if(!SupportedIFPaths.Contains(returnVal))
                {
                    PhysicsTrace.PostToLog(EventLogEntryType.Warning, String.Format("External mixer reported unsupported IF path {0}", returnVal));
                    errorDetected();
                }
            }
            else
            {
                PhysicsTrace.PostToLog(EventLogEntryType.Error, "External mixer reported error trying to read IF path");
                errorDetected();
            }

            m_IFPath = returnVal;
            return returnVal;
        }

        public ExternalMixerPLLState GetPLLState()
        {
            // Without a PLL the driver is not called and Disabled is returned. A failed read is
            // logged, and the value the wrapper cast from the driver's output is still returned.
            ExternalMixerPLLState result = ExternalMixerPLLState.Disabled;
            if (HasPLL && this.getPLLState(ref result) != PHOENIX_ERROR_OK)
            {
                PhysicsTrace.PostToLog(EventLogEntryType.Error, "External mixer reported error trying to read PLL state");
                errorDetected();
            }
            return result;
        }

        /// <summary>
        /// Get and set the PLL frequency in Hz
        /// </summary>
        public double PLLFrequency
        {
            get
            {
                // Returns the cached MHz value times 1e6 without asking the device. It reports
                // 1860 MHz, or 1.86e9 Hz, until ReadPLLFrequencyMHz runs.
                return (this.m_PLLFrequencyMHz * 1e6);
            }
            set
            {
                if (this.HasPLL)
                {
                    // The Hz value is truncated to whole MHz, so 1.8605e9 is sent as 1860. The
                    // cache is then refreshed from the device.
                    int valueMHz = (int)(value / 1e6);
                    if (this.setPLLFrequencyMHz(valueMHz) == PHOENIX_ERROR_OK)
                    {
                        this.m_PLLFrequencyMHz = this.ReadPLLFrequencyMHz();
                    }
                    else
                    {
                        PhysicsTrace.PostToLog(EventLogEntryType.Error, "External mixer reported error trying to set PLL frequency");
                        errorDetected();
                    }
                }
                else
                {
                    PhysicsTrace.PostToLog(EventLogEntryType.Warning, "Cannot set PLL frequency on an external mixer with no second LO");
                }
            }
        }

        private int ReadPLLFrequencyMHz()
        {
            // Without a PLL the cache is set to 0, so PLLFrequency then reports 0.
            int freqMhz = 0;
            if (this.HasPLL)
            {
                if (this.getPLLFrequencyMHz(ref freqMhz) != PHOENIX_ERROR_OK)
                {
                    PhysicsTrace.PostToLog(EventLogEntryType.Error, "External mixer reported error trying to read PLL frequency");
                    errorDetected();
                }
            }
            else
            {
                PhysicsTrace.PostToLog(EventLogEntryType.Warning, "Cannot read PLL frequency on an external mixer with no second LO");
            }
            this.m_PLLFrequencyMHz = freqMhz;
            return freqMhz;
        }

        /// <summary>
        /// Is the PLL enabled
        /// </summary>
        public bool PLLEnabled
        {
            get
            {
                return this.m_PLLEnabled;
            }
            set
            {
                if (this.HasPLL)
                {
                    // After writing, the cached flag is refreshed from a readback rather than
                    // taken from the value sent.
                    if (this.setPLLEnabled(value) == PHOENIX_ERROR_OK)
                    {
                        this.m_PLLEnabled = this.ReadPLLEnabled();
                    }
                    else
                    {
                        PhysicsTrace.PostToLog(EventLogEntryType.Error, "External mixer reported error trying to set PLL enabled");
                        errorDetected();
                    }
                }
                else
                {
                    PhysicsTrace.PostToLog(EventLogEntryType.Warning, "Cannot set PLL enabled on an external mixer with no second LO");
                }
            }
        }

        private bool ReadPLLEnabled()
        {
            // Without a PLL the cached flag becomes false.
            bool enabled = false;
            if (this.HasPLL)
            {
                if (this.getPLLEnabled(ref enabled) != PHOENIX_ERROR_OK)
                {
                    PhysicsTrace.PostToLog(EventLogEntryType.Error, "External mixer reported error trying to read PLL enabled");
                    errorDetected();
                }
            }
            else
            {
                PhysicsTrace.PostToLog(EventLogEntryType.Warning, "Cannot read PLL enabled on an external mixer with no second LO");
            }
            this.m_PLLEnabled = enabled;
            return enabled;
        }

        // Loads an XML file without resolving DTDs or external entities
        private static XDocument LoadXDocument(String path)
        {
            // Prohibits DTDs and sets no resolver, so the driver's XML is parsed without fetching
            // external entities. Whitespace-only nodes are dropped.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.IgnoreWhitespace = true;
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                return XDocument.Load(reader);
            }
        }
        
        /// <summary>
        /// Has the driver write the target-voltage block to its temporary file, then keeps the
        /// Value text of every element whose Index child reads 0. The count of those values becomes
        /// m_NumRFPoints, which sizes every separate-file array read after this. A missing root
        /// element or a non-zero status lights the error LED and leaves the arrays as they were.
        /// The file is deleted either way, and exceptions propagate to checkConnection.
        /// </summary>
        private void getAndParseTargetVoltages()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                int retVal = readMixerCalData((uint)ExternalMixerDataSelection.TargetDetVotages, TARGETVOLTS_XML);

                doc.Load(TARGETVOLTS_XML);

                if (doc.SelectSingleNode("//ExtMixTaoTargetLODetVoltage") != null && retVal == 0)
                {
                    // get the node list
                    XmlNodeList deviceNodes = doc.SelectNodes("//Index[. = '0']/parent::node()/Value");

                    // get the number of nodes
                    m_NumRFPoints = deviceNodes.Count;

                    // initialize arrays
                    m_TargetVoltages = new Double[m_NumRFPoints];

                    int index = 0;

                    foreach (XmlNode node in deviceNodes)
                    {
                        m_TargetVoltages[index++] = Double.Parse(node.InnerText);
                    }
                }
                else
                {
                    errorDetected();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                File.Delete(TARGETVOLTS_XML);
            }
        }

        /// <summary>
        /// Same pattern, with the array sized by m_NumRFPoints from the target-voltage file, so it
        /// must run after that parser. A longer list throws IndexOutOfRangeException, which reaches
        /// checkConnection.
        /// </summary>
        private void getAndParseRfFrequencies()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                int retVal = readMixerCalData((uint)ExternalMixerDataSelection.RfFrequencies, RFFREQUENCIES_XML);

                doc.Load(RFFREQUENCIES_XML);

                if (doc.SelectSingleNode("//ExtMixTaoRfFrequency") != null && retVal == 0)
                {
                    // get the node list
                    XmlNodeList deviceNodes = doc.SelectNodes("//Index[. = '0']/parent::node()/Value");

                    // initialize arrays
                    m_RfFrequencies = new Double[m_NumRFPoints];

                    int index = 0;

                    foreach (XmlNode node in deviceNodes)
                    {
                        m_RfFrequencies[index++] = Double.Parse(node.InnerText);
                    }
                }
                else
                {
                    errorDetected();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                File.Delete(RFFREQUENCIES_XML);
            }
        }

        /// <summary>
        /// Same pattern and sizing. Index i here pairs with m_RfFrequencies[i] in the separate-file
        /// RF search.
        /// </summary>
        private void getAndParseRfCorrections()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                int retVal = readMixerCalData((uint)ExternalMixerDataSelection.RfCorrections, RFCORRECTIONS_XML);

                doc.Load(RFCORRECTIONS_XML);

                if (doc.SelectSingleNode("//ExtMixTaoRfCorrection") != null && retVal == 0)
                {
                    // get the node list
                    XmlNodeList deviceNodes = doc.SelectNodes("//Index[. = '0']/parent::node()/Value");

                    // initialize arrays
                    m_RfCorrections = new Double[m_NumRFPoints];

                    int index = 0;

                    foreach (XmlNode node in deviceNodes)
                    {
                        m_RfCorrections[index++] = Double.Parse(node.InnerText);
                    }
                }
                else
                {
                    errorDetected();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                File.Delete(RFCORRECTIONS_XML);
            }
        }

        /// <summary>
        /// Reads a flat list. The value at index 2 is kept as the reference IF frequency, and from
        /// index 3 each pass takes a frequency and the correction after it. Where the reference
        /// lies strictly between that frequency and the one two places on, the stored pair becomes
        /// the reference frequency with m_IFRefCor. Unlike the RF parsers, this one sizes its
        /// arrays from its own count.
        /// </summary>
        private void getAndParseIFCorrections()
        {
            try
            {
                int numElements;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                int retVal = readMixerCalData((uint)ExternalMixerDataSelection.IFCorrections, IFCORRECTIONS_XML);

                doc.Load(IFCORRECTIONS_XML);

                if (doc.SelectSingleNode("//ExtMixTaoIFCorrection") != null && retVal == 0)
                {
                    // get the node list
                    XmlNodeList deviceNodes = doc.SelectNodes("//Index[. = '0']/parent::node()/Value");

                    // get the number of nodes
                    numElements = deviceNodes.Count;

                    // Get all the vlaues
                    m_IFCorrsAndFreqs = new Double[numElements];

                    int index = 0;

                    foreach (XmlNode node in deviceNodes)
                    {
                        m_IFCorrsAndFreqs[index++] = Double.Parse(node.InnerText);
                    }

                    // get the number of IF points - first two elements are Offset and Ref IF Corrections
                    m_NumIFPoints = (numElements - 2) / 2;

                    // For example, 10 values give (10 - 2) / 2 = 4 IF points.
                    m_IFFrequencies = new Double[m_NumIFPoints];
                    m_IFCorrections = new Double[m_NumIFPoints];

                    m_IFRefFreq = m_IFCorrsAndFreqs[(3 - 1)];

                    index = 0;

                    for (int i = 3; i < numElements; i = i + 2)
                    {
                        if ((m_IFCorrsAndFreqs[i] < m_IFRefFreq) && (m_IFCorrsAndFreqs[i + 2] > m_IFRefFreq))
                        {
                            m_IFFrequencies[index] = m_IFRefFreq;
                            m_IFCorrections[index] = m_IFRefCor;
                        }
                        else
                        {
                            m_IFFrequencies[index] = m_IFCorrsAndFreqs[i];
                            m_IFCorrections[index] = m_IFCorrsAndFreqs[i + 1];
                        }
                        index++;
                    }
                }
                else
                {
                    errorDetected();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                File.Delete(IFCORRECTIONS_XML);
            }
        }

        /// <summary>
        /// Reads one harmonic per RF point, then derives band boundaries. Slot 0 starts at row 0,
        /// and each change of harmonic between rows i and i + 1 opens a band at i + 1. For example,
        /// harmonics -2, -2, -2, -3, -3 give starts 0 and 3, stops 2 and 4, and two bands. The
        /// boundary arrays hold five bands.
        /// </summary>
        private void getAndParseHarmonics()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                int retVal = readMixerCalData((uint)ExternalMixerDataSelection.HarmonicNumbers, HARMONICNUMBERS_XML);

                doc.Load(HARMONICNUMBERS_XML);

                if (doc.SelectSingleNode("//ExtMixTaoHarmonicNumber") != null && retVal == 0)
                {
                    // get the node list
                    XmlNodeList deviceNodes = doc.SelectNodes("//Index[. = '0']/parent::node()/Value");

                    // initialize arrays
                    m_Harmonics = new Double[m_NumRFPoints];

                    int index = 0;

                    foreach (XmlNode node in deviceNodes)
                    {
                        m_Harmonics[index++] = Double.Parse(node.InnerText);
                    }


                    // calculate start and stop indexes of different harmonics
                    index = 0;
                    m_HarmonicStartIndexes = new int[5];
                    m_HarmonicStopIndexes = new int[5];

                    for (int i = 0; i < m_NumRFPoints - 1; i++)
                    {
                        if (m_Harmonics[i] != m_Harmonics[i + 1])
                        {
                            m_HarmonicStartIndexes[++index] = i + 1;
                        }
                    }

                    m_NumHarmonics = ++index;

                    for (int i = 0; i < index - 1; i++)
                    {
                        m_HarmonicStopIndexes[i] = m_HarmonicStartIndexes[i + 1] - 1;
                    }

                    // The last band always ends at the final RF point. Math.Max keeps the slot at
                    // 0 when there is only one band.
                    m_HarmonicStopIndexes[Math.Max(index - 1, 0)] = m_NumRFPoints - 1;
                }
                else
                {
                    errorDetected();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                File.Delete(HARMONICNUMBERS_XML);
            }
        }

        // This was the original method to grab calibration info
        private void getAndParseExtMixInfoRev1()
        {
            // Reads the info layout by position among the Value elements, and sets the LO
            // threshold, DAC range and initial DAC setting to fixed values instead of reading
            // them. Only the unsupported-firmware branch uses it.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                int retVal = readMixerCalData((uint)ExternalMixerDataSelection.ExtMixInfoData, EXTMIXINFO_XML);

                doc.Load(EXTMIXINFO_XML);

                if (doc.SelectSingleNode("//ExtMixTaoInfo") != null && retVal == 0)
                {
                    // get the node list
                    XmlNodeList deviceNodes = doc.SelectNodes("//Index[. = '0']/parent::node()/Value");

                    m_RealignmentTemperatureInterval = Double.Parse(deviceNodes.Item(8).InnerText);
                    m_Model = deviceNodes.Item(1).InnerText;
                    m_Serial = deviceNodes.Item(2).InnerText;
                    m_CalibrationDateTime = deviceNodes.Item(3).InnerText;
                    m_FWRev = deviceNodes.Item(4).InnerText;
                    m_HWRev = deviceNodes.Item(13).InnerText;
                    m_MixerTc = Double.Parse(deviceNodes.Item(6).InnerText);
                    m_CalibrationTemperature = Int32.Parse(deviceNodes.Item(9).InnerText);
                    m_CalibrationTimeExpiration = Int32.Parse(deviceNodes.Item(7).InnerText);
                    m_AttenuatorRange = 4095;
                    m_LOConnectedThreshold = -0.03;
                    m_AttenuatorInitialSetting = 850;
                }
                else
                {
                    errorDetected();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                File.Delete(EXTMIXINFO_XML);
            }
        }

        // New method tries to leverage LINQ
        private void getAndParseExtMixInfoRev2()
        {
            // With a CalFormatRev element, values are read by element name, including the format
            // revision, frequency limits, detector Tc and default LO target. Without it, the file
            // is reloaded through XmlDocument and read by position, in a different order from
            // Rev1, and the format stays as ClearMixerInformation left it. There is no catch here,
            // so parse errors reach checkConnection, which closes the mixer and rethrows.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                int retVal = readMixerCalData((uint)ExternalMixerDataSelection.ExtMixInfoData, EXTMIXINFO_XML);
                XDocument CalInfo = LoadXDocument(EXTMIXINFO_XML);

                if (retVal == 0 && CalInfo.Element("ExtMixTaoInfo") != null)
                {
                    XElement Root;

                    if (CalInfo.Element("ExtMixTaoInfo").Element("CalFormatRev") != null)
                    {
                        Root = CalInfo.Element("ExtMixTaoInfo");
                        // double.Parse uses the current thread's culture, so the revision is read
                        // in that number format.
                        this.m_XmlFileFormat = double.Parse(Root.Element("CalFormatRev").Value);
                        this.m_MinFrequency = double.Parse(Root.Element("StartFreq").Value);
                        this.m_MaxFrequency = double.Parse(Root.Element("StopFreq").Value);
                        this.m_RealignmentTemperatureInterval = double.Parse(Root.Element("ReAlignTemp").Value);
                        this.m_Model = Root.Element("Model").Value;
                        this.m_Serial = Root.Element("SN").Value;
                        this.m_CalibrationDateTime = Root.Element("DateTimeBurnt").Value;
                        this.m_FWRev = Root.Element("SWRev").Value;
                        this.m_HWRev = Root.Element("HWRev").Value;
                        this.m_DetectorTc = double.Parse(Root.Element("DetectorTC").Value);
                        this.m_MixerTc = Double.Parse(Root.Element("MixerTC").Value);
                        this.m_CalibrationTemperature = Double.Parse(Root.Element("CalibrationTemp").Value);
                        this.m_CalibrationTimeExpiration = Int32.Parse(Root.Element("AlignTimeExp").Value);
                        this.m_AttenuatorRange = UInt32.Parse(Root.Element("AttenDAC").Value);
                        this.m_LOConnectedThreshold = Double.Parse(Root.Element("LOConnectedThres").Value);
                        this.m_AttenuatorInitialSetting = UInt32.Parse(Root.Element("AttenDACInit").Value);
                        this.m_DefaultLOTargetVoltage = double.Parse(Root.Element("LOTargetVoltage").Value);

                        // The dual conversion Tc may be missing, fall back to the mixer Tc
                        if (Root.Element("MixerTcDual") != null)
                        {
                            // A missing MixerTcDual falls back to MixerTC, so MixerTempCorrection
                            // gives the same result on both paths.
                            this.m_DualConvMixerTc = Double.Parse(Root.Element("MixerTcDual").Value);
                        }
                        else
                        {
                            this.m_DualConvMixerTc = this.m_MixerTc;
                        }
                    }
                    else
                    {

                        //Does not support the above xml parsing
                        using (var reader = CalInfo.CreateReader())
                        {

                            doc.Load(reader);
                        }
                        XmlNodeList deviceNodes = doc.SelectNodes("//Index[. = '0']/parent::node()/Value");

                        m_RealignmentTemperatureInterval = Double.Parse(deviceNodes.Item(0).InnerText);
                        m_Model = deviceNodes.Item(1).InnerText;
                        m_Serial = deviceNodes.Item(2).InnerText;
                        m_CalibrationDateTime = deviceNodes.Item(3).InnerText;
                        m_FWRev = deviceNodes.Item(4).InnerText;
                        m_HWRev = deviceNodes.Item(5).InnerText;
                        m_MixerTc = Double.Parse(deviceNodes.Item(7).InnerText);
                        m_CalibrationTemperature = Int32.Parse(deviceNodes.Item(8).InnerText);
                        m_CalibrationTimeExpiration = Int32.Parse(deviceNodes.Item(9).InnerText);
                        m_AttenuatorRange = UInt32.Parse(deviceNodes.Item(10).InnerText);
                        m_LOConnectedThreshold = Double.Parse(deviceNodes.Item(11).InnerText);
                        m_AttenuatorInitialSetting = UInt32.Parse(deviceNodes.Item(12).InnerText);
                    }
                }
                else
                {
                    errorDetected();
                }
            }
            finally
            {
                File.Delete(EXTMIXINFO_XML);
            }
        }

        /// <summary>
        /// Loads the combined correction table. It prefers an encrypted cache named from the serial
        /// number and the formatted calibration time, and otherwise reads from the device and
        /// caches the result. Each row becomes a vector holding RF, harmonic, four IF-indexed
        /// lists, two dual-conversion values and an LO target. The vectors are sorted, flattened
        /// into the RF, harmonic and target arrays with their band indexes, and expanded by
        /// CalculateActualIfCorrections. The plain temporary file is deleted on every exit.
        /// </summary>
        private void GetAndParseDualConversionFile()
        {
            try
            {
                String storedPath = null;
                // Reading CalibrationDateTime here parses and caches the formatted time. If it
                // cannot be parsed, there is no cache path.
                if (CalibrationDateTime != null)
                {
                    storedPath = this.m_StoredCalFileLocation + Serial + "-NormDual-" + CalibrationDateTime + ".enc";
                }
                
                int retVal = 0;
                bool usedStored = false;
                if (storedPath != null && File.Exists(storedPath))
                {
                    // A failed decryption leaves usedStored false, so the data are read from the
                    // device instead.
                    usedStored = PhysicsServices.Logging.FileEncryption.DecryptFile(storedPath, NORM_DUAL_CORR_XML, PASSWORD);
                }
                    
                if (!usedStored)
                {
                    retVal = readMixerCalData((uint)ExternalMixerDataSelection.NormDualRFCorrections, NORM_DUAL_CORR_XML);
                }

                // A non-zero driver status skips loading and uses an empty document, so the check
                // below fails.
                XDocument NormDualCorrDoc = (retVal == 0) ? LoadXDocument(NORM_DUAL_CORR_XML) : new XDocument();

                if (retVal == 0 && NormDualCorrDoc.Element("ExtMixTaoRfNorDualCorrection") != null && NormDualCorrDoc.Element("ExtMixTaoRfNorDualCorrection").Element("FrequencyTable") != null)
                {
                    // initialize arrays
                    m_CorrectionList = new List<Phoenix3CorrectionVector>();

                    foreach (XElement n in NormDualCorrDoc.Element("ExtMixTaoRfNorDualCorrection").Element("FrequencyTable").Elements("row"))
                    {
                        Phoenix3CorrectionVector vector = new Phoenix3CorrectionVector();
                        vector.RfFrequency = Double.Parse(n.Element("Freq").Value);
                        vector.Harmonic = Int32.Parse(n.Element("Harmonics").Value);

                        // Element names carry the IF in MHz after the prefix, so PNIF0322 parses
                        // as 322. Requiring a digit right after the prefix keeps the phase fields,
                        // whose prefix adds a P, out of the magnitude list.
                        Regex negRegex = new Regex("^PNIF\\d");
                        var negCorrectionElements = n.Elements().Where(field => negRegex.IsMatch(field.Name.LocalName)).ToArray();
                        vector.RawCorrections = new List<Tuple<double, double>>();
                        for (int j = 0; j < (negCorrectionElements.Count()); ++j)
                        {
                            string strIf = negCorrectionElements[j].Name.LocalName;
                            vector.RawCorrections.Add(new Tuple<double, double>(Double.Parse(strIf.Replace("PNIF","")), Double.Parse(negCorrectionElements[j].Value)));
                        }

                        Regex negPhaseRegex = new Regex("^PNIFP\\d");
                        var negPhaseCorrections = n.Elements().Where(field => negPhaseRegex.IsMatch(field.Name.LocalName)).ToArray();
                        vector.PhaseCorrections = new List<Tuple<double, double>>();
                        for (int j = 0; j < (negPhaseCorrections.Length); j++)
                        {
                            string strIf = negPhaseCorrections[j].Name.LocalName;
                            vector.PhaseCorrections.Add(new Tuple<double, double>(Double.Parse(strIf.Replace("PNIFP", "")), Double.Parse(negPhaseCorrections[j].Value)));
                        }

                        Regex posRegex = new Regex("^NNIF\\d");
                        var posCorrectionElements = n.Elements().Where(field => posRegex.IsMatch(field.Name.LocalName)).ToArray();
                        vector.RawPositiveMixCorrections = new List<Tuple<double, double>>();
                        for (int j= 0; j < posCorrectionElements.Count(); j++)
                        {
                            string strIf = posCorrectionElements[j].Name.LocalName;
                            vector.RawPositiveMixCorrections.Add(new Tuple<double, double>(Double.Parse(strIf.Replace("NNIF","")), Double.Parse(posCorrectionElements[j].Value)));
                        }

                        Regex posPhaseRegex = new Regex("^NNIFP\\d");
                        var posPhaseElements = n.Elements().Where(field => posPhaseRegex.IsMatch(field.Name.LocalName)).ToArray();
                        vector.PositiveMixPhaseCorrections = new List<Tuple<double, double>>();
                        for (int j = 0; j < posPhaseElements.Length; j++)
                        {
                            string strIf = posPhaseElements[j].Name.LocalName;
                            vector.PositiveMixPhaseCorrections.Add(new Tuple<double, double>(Double.Parse(strIf.Replace("NNIFP", "")), Double.Parse(posPhaseElements[j].Value)));
                        }

                        // The dual-conversion values come from two fixed elements, one per mixing
                        // sign. Both are required for a row to parse.
                        XElement dualConvCorrection = n.Element("PDIF0322");
                        vector.DualConvPathRfCorrection = Double.Parse(dualConvCorrection.Value);

                        XElement posIfDualConvCorrection = n.Element("NDIF0322");
                        vector.DualConvPathRfPosMixCorrection = Double.Parse(posIfDualConvCorrection.Value);

                        var loTargetNode = n.Element("LOVoltageTarget");
                        if (loTargetNode != null)
                        {
                            vector.LOVoltageTarget = Double.Parse(loTargetNode.Value);
                        }
                        else
                        {
                            vector.LOVoltageTarget = this.m_DefaultLOTargetVoltage;
                        }

                        // Each list is sorted by IF, which the binary searches in
                        // SearchForIfCorrValue and CopyDefaultIfCorrections rely on.
                        vector.RawCorrections.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                        vector.RawPositiveMixCorrections.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                        vector.PhaseCorrections.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                        vector.PositiveMixPhaseCorrections.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                        
                        m_CorrectionList.Add(vector);
                    }

                    // Sorted with the vector type's own ordering, which the binary searches in
                    // RfCorrectionAtFreq and IFCorrectionAtIFFreq share. The band scan below
                    // treats each change of harmonic between adjacent rows as a new band.
                    m_CorrectionList.Sort();
                }
                else
                {
                    errorDetected();
                    m_CorrectionList = new List<Phoenix3CorrectionVector>();
                }

                //get RF array from corrections based off combined file
                m_NumRFPoints = m_CorrectionList.Count;
                // RF values are stored in GHz, so 60e9 becomes 60.0, next to each row's harmonic
                // and LO target.
                m_RfFrequencies = new Double[m_NumRFPoints];
                m_TargetVoltages = new Double[m_NumRFPoints];
                m_Harmonics = new Double[m_NumRFPoints];
                m_HarmonicStartIndexes = new int[5];
                m_HarmonicStopIndexes = new int[5];

                // A new band opens whenever the harmonic differs from the previous row's. For
                // example, rows with harmonics -2, -2, -3 give starts 0 and 2, stops 1 and 2. Slot
                // 0's start is the zero of the newly created array.
                int harmVal = m_CorrectionList[0].Harmonic;
                int index = 0;
                m_NumHarmonics = 0;
                foreach (Phoenix3CorrectionVector vector in m_CorrectionList)
                {
                    if (harmVal != vector.Harmonic)
                    {
                        m_HarmonicStopIndexes[m_NumHarmonics++] = index - 1;
                        m_HarmonicStartIndexes[m_NumHarmonics] = index;
                        harmVal = vector.Harmonic;
                    }

                    m_RfFrequencies[index] = vector.RfFrequency / Math.Pow(10, 9);
                    m_Harmonics[index] = vector.Harmonic;
                    m_TargetVoltages[index++] = vector.LOVoltageTarget;

                }

                m_HarmonicStopIndexes[m_NumHarmonics++] = index - 1;

                m_CombinedXmlFileProvided = true;

                // Needs the band indexes and m_Harmonics set just above.
                CalculateActualIfCorrections();

                //Commit to local store if we pulled from the mixer, but do not commit if we read from a store 
                if(!usedStored)
                {
                    // The plain file is encrypted to the cache path only when it came from the
                    // device, so a cached copy is never rewritten from itself.
                    PhysicsServices.Logging.FileEncryption.EncryptFile(NORM_DUAL_CORR_XML, storedPath, PASSWORD);
                }
            }

            finally
            {
                if (File.Exists(NORM_DUAL_CORR_XML))
                {
                    try
                    {
                        File.Delete(NORM_DUAL_CORR_XML);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same cache-or-device pattern for the auxiliary IF table, under its own name tag. Rows
        /// carry RF, harmonic, and IF-indexed magnitude and phase lists. After sorting, the file is
        /// cached if it came from the device, and then the calculated table is built. A missing
        /// root element or a non-zero status lights the error LED and leaves the previous raw list
        /// in place.
        /// </summary>
        private void GetAndParseAuxIfCorrections()
        {
            try
            {
                String storedPath = null;
                if (CalibrationDateTime != null)
                {
                    storedPath = this.m_StoredCalFileLocation + Serial + "-AuxIf-"  + CalibrationDateTime + ".enc";
                }
                
                int retVal = 0;
                bool usedStored = false;
                if (storedPath != null && File.Exists(storedPath))
                {
                    usedStored = PhysicsServices.Logging.FileEncryption.DecryptFile(storedPath, AUX_IF_CORR_XML, PASSWORD);
                }

                if (!usedStored)
                {
                    retVal = readMixerCalData((uint)ExternalMixerDataSelection.AuxIFCorrections, AUX_IF_CORR_XML);
                }

                if (retVal == 0)
                {
                    XDocument auxIfCorrDoc = LoadXDocument(AUX_IF_CORR_XML);
                    
                    if (auxIfCorrDoc.Element("ExtMixTaoRfAuxCorrection") != null)
                    {
                        // initialize arrays
                        m_RawAuxIfCorrectionList = new List<Phoenix3CorrectionVector>();

                        foreach (XElement n in auxIfCorrDoc.Element("ExtMixTaoRfAuxCorrection").Element("FrequencyTable").Elements("row"))
                        {
                            Phoenix3CorrectionVector vector = new Phoenix3CorrectionVector();
                            vector.RfFrequency = Double.Parse(n.Element("Freq").Value);
                            vector.Harmonic = Int32.Parse(n.Element("Harmonics").Value);

                            // Not anchored, so the pattern can match anywhere in the name, while
                            // the phase pattern below is anchored. The digit required after the
                            // prefix keeps phase fields out of this list.
                            Regex nonPhase = new Regex("PAIF\\d");
                            var AIFCorrections = n.Elements().Where(field => nonPhase.IsMatch(field.Name.LocalName)).ToArray();
                            vector.RawCorrections = new List<Tuple<double, double>>();
                            for (int j = 0; j < AIFCorrections.Length; j++)
                            {
                                string strIf = AIFCorrections[j].Name.LocalName;
                                vector.RawCorrections.Add(new Tuple<double, double>(Double.Parse(strIf.Replace("PAIF", "")), Double.Parse(AIFCorrections[j].Value)));
                            }
                            vector.RawCorrections.Sort((a, b) => a.Item1.CompareTo(b.Item1));

                            Regex phaseRegex = new Regex("^PAIFP\\d");
                            var AIFPhaseCorrections = n.Elements().Where(field => phaseRegex.IsMatch(field.Name.LocalName)).ToArray();
                            vector.PhaseCorrections = new List<Tuple<double, double>>();
                            for (int j = 0; j < AIFPhaseCorrections.Length; j++)
                            {
                                string strIf = AIFPhaseCorrections[j].Name.LocalName;
                                vector.PhaseCorrections.Add(new Tuple<double, double>(Double.Parse(strIf.Replace("PAIFP", "")), Double.Parse(AIFPhaseCorrections[j].Value)));
                            }
                            vector.PhaseCorrections.Sort((a, b) => a.Item1.CompareTo(b.Item1));

                            m_RawAuxIfCorrectionList.Add(vector);
                        }

                        //Order the collection by freq and harmonic to ease access
                        m_RawAuxIfCorrectionList.Sort();

                        //Commit to local store if we pulled from the mixer, but do not commit if we read from a store 
                        if (!usedStored)
                        {
                            PhysicsServices.Logging.FileEncryption.EncryptFile(AUX_IF_CORR_XML, storedPath, PASSWORD);
                        }
                        CalculateActualAuxIfCorrections();
                    }
                    else
                    {
                        errorDetected();
                    }
                }
                else
                {
                    errorDetected();
                }

            }

            finally
            {
                if (File.Exists(AUX_IF_CORR_XML))
                {
                    try
                    {
                        File.Delete(AUX_IF_CORR_XML);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // ************************************************************* DATA *************************************************

        // device instance
        private UInt32 DEV_INST;

        // singleton pattern for save keeping of devices
        private static ExternalMixerUSB m_instance = null;
        /// <summary>
        /// Guards creation of the single instance in Instance.
        /// </summary>
        private static readonly object m_lock = new object();

        // usb device monitor
        private static ManagementEventWatcher managementEventWatcher = null;

        /// <summary>
        /// Queried on each open attempt for the controller-device associations.
        /// </summary>
        private static readonly ManagementClass sm_UsbClass = new ManagementClass("Win32_USBControllerDevice");
        /// <summary>
        /// Captures the quoted device ID from a Dependent path when it contains one of the listed
        /// vendor and product ID pairs, ignoring case. ExplicitCapture keeps only the named ID
        /// group.
        /// </summary>
        private static readonly Regex sm_PathRegex =
        new Regex("^.*\"(?<ID>[^\"]*VID_(0957|2A8D)&PID_(110B|120B|130B|140B|C118)[^\"]*)\"$",
                    RegexOptions.IgnoreCase |
                    RegexOptions.ExplicitCapture);

        // error codes
        private const Int32 PHOENIX_ERROR_OK = 0;
        /// <summary>
        /// Status codes returned by the driver. checkConnection tests OK, device-not-present and
        /// unsupported-firmware, and openMixer_ByPath starts from no-devices.
        /// </summary>
        private const Int32 PHOENIX_ERROR_DEVICE_NOT_PRESENT = -3;
        private const Int32 PHOENIX_ERROR_NO_DEVICES_TO_OPEN = -4;
        private const Int32 PHOENIX_ERROR_RECEIVE_LENGTH_INCORRECT = -5;
        private const Int32 PHOENIX_ERROR_INVALID_ARGUMENT = -13;
        private const Int32 PHOENIX_ERROR_INVALID_HANDLE = -15;
        /// <summary>
        /// Internal rather than private, so other code in this assembly can compare results against
        /// it.
        /// </summary>
        internal const Int32 PHOENIX_ERROR_DEVICE_DISCONNECT = -16;
        private const Int32 PHOENIX_ERROR_DEVICE_BUSY = -17;
        private const Int32 PHOENIX_ERROR_ABORTED = -18;
        private const Int32 PHOENIX_ERROR_OUT_OF_MEMORY = -19;
        private const Int32 PHOENIX_WARNING_UNSUPPORTED_FIRMWARE = -20;

        /// <summary>
        /// Public and static, so one value is shared across the process and can be changed from
        /// outside. Every state check in this class reads it.
        /// </summary>
        public static ExternalMixerState ExtMixState;

        /// <summary>
        /// Created on each successful connect and stopped when the device is found missing.
        /// </summary>
        private LOPowerMonitor m_LOMonitor;

        // 1st IF center frequency options in MHz
        private readonly int[] IFVALUES_MHZ = {322, 250, 300, 750, 877};
 
        #region MixerData

        //count of RF points in mixer
        private int m_NumRFPoints = 0;

        //count of IF points in mixer
        private int m_NumIFPoints;

        // Target Detector Voltages from mixer
        private Double[] m_TargetVoltages = null;

        // Set of RF Frequencies and Corrections from Mixer
        private Double[] m_RfFrequencies = null;
        /// <summary>
        /// Separate-file RF corrections, aligned index for index with m_RfFrequencies.
        /// </summary>
        private Double[] m_RfCorrections = null;

        // Combined IF Frequencies and Corrections from Mixer
        private Double[] m_IFCorrsAndFreqs = null, m_IFCorrections = null, m_IFFrequencies = null;

        // Harmonic array from mixer
        private Double[] m_Harmonics = null;

        // Number of harmonics
        private int m_NumHarmonics = 1;

        // harmonic start/stop indexes from mixer
        private int[] m_HarmonicStartIndexes = null, m_HarmonicStopIndexes = null;

        // List of correction vectors with 1st IF and RF Correction details
        private List<Phoenix3CorrectionVector> m_CorrectionList;

        // List of raw and calculated correction vectors with Aux IF and RF Correction details
        private List<Phoenix3CorrectionVector> m_RawAuxIfCorrectionList = new List<Phoenix3CorrectionVector>();
        /// <summary>
        /// Calculated auxiliary vectors. CalculateActualAuxIfCorrections appends to this list, and
        /// ClearMixerInformation resets it.
        /// </summary>
        private List<Phoenix3CorrectionVector> m_AuxIfCorrectionList = new List<Phoenix3CorrectionVector>();

        //useful to store previous values
        private Double m_RfCorrectionAtFreq, m_IFCorrectionAtIFFreq;

        // IF reference correction and frequency
        private Double m_IFRefCor = 0, m_IFRefFreq = 0.3225;

        // Mixer Realignment interval
        private Double m_RealignmentTemperatureInterval;

        //Default LO target voltage
        private Double m_DefaultLOTargetVoltage;

        //flag for the combined XML file format
        private bool m_CombinedXmlFileProvided;

        // Mixer Model
        private string m_Model;

        // Serial Number
        private string m_Serial;

        // Calibration date/time
        private string m_CalibrationDateTime;

        // Calibration date/time formatted for file names
        private string m_CalDateTimeFileFormat;

        // Firmware Rev
        private string m_FWRev;

        // Hardware Rev
        private string m_HWRev;

        // Detector temperature correction
        private Double m_DetectorTc;

        // Mixer temperature correction
        private Double m_MixerTc;

        // Mixer temperature correction for dual conversion
        private Double m_DualConvMixerTc;

        // Temperature recorded at mixer calibration
        private Double m_CalibrationTemperature;

        // Mixer calibration time expiration
        private int m_CalibrationTimeExpiration;

        // Attenuator DAC Range
        private uint m_AttenuatorRange;

        // LO detection threshold
        private Double m_LOConnectedThreshold;

        // Attenuator DAC initial setting
        private UInt32 m_AttenuatorInitialSetting;

        // XML file format revision
        private Double m_XmlFileFormat;

        //LO sweeping freq limits
        private Double m_MinFrequency;
        private Double m_MaxFrequency;

        //latest, last read temperature
        private int m_LatestMixerTemperature;

        //helper store for the current IF path
        private ExternalMixerIFPath m_IFPath;

        //PLL state variables
        private bool m_PLLEnabled;
        /// <summary>
        /// PLLFrequency reports this value until the first read from the device replaces it.
        /// </summary>
        private int m_PLLFrequencyMHz = 1860;

        private const Double MAXIFBW_MHZ = 1100.0;
        
        #endregion
        
        /// <summary>
        /// Set in the constructor. Cache file names are built by appending the serial, a tag and
        /// the calibration time.
        /// </summary>
        private string m_StoredCalFileLocation;
    }
}
