using System;
using System.Linq;
using Agilent.PhysicsServices;
using System.Security.Permissions;
using System.Threading;

namespace HADS
{
    public sealed class LOPowerMonitor {
        public delegate void LOPowerHandler(uint sender, uint state);
        public event LOPowerHandler LOPowerChange;

        public delegate void ConditionChangedHandler(uint sender, ExternalMixerUSB.MixerCondition state);
        public event ConditionChangedHandler ConditionChanged;

        public delegate void DeviceDisconnectHandler(uint handle);
        public event DeviceDisconnectHandler DeviceDisconnect;

        #region Private variables.

        private ExternalMixerUSB m_ExternalMixerUSB = ExternalMixerUSB.Instance;

        private UInt32 handle;
        private IntPtr AbortHandle;
        private System.Threading.Thread monitorThread;
        private System.Threading.AutoResetEvent cancel = new System.Threading.AutoResetEvent(false);
        private volatile bool running = true;
        private bool using_abort = true;

        #endregion

        #region Public Properties.

        public bool IsRunning {
            get { return running; }
        }

        public bool IsUsingAbortHandle {
            get { return using_abort; }
        }

        #endregion

        #region Public interface.

        public LOPowerMonitor(UInt32 handle) {
            this.handle = handle;

            // in case we can't use an abort handle we should make sure
            cancel.SafeWaitHandle.DangerousAddRef(ref using_abort);
            // DangerousAddRef sets using_abort to true only when the reference was taken; the raw
            // handle is used only then, and the finalizer releases that reference.
            if (using_abort) {
                AbortHandle = cancel.SafeWaitHandle.DangerousGetHandle();
            } else {
                // With no usable wait handle, -1 is passed instead, and Stop must wake the wait
                // through triggerAlarm.
                AbortHandle = new IntPtr(-1);
            }

            // Start the LO Monitoring
            monitorThread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            monitorThread.CurrentCulture = Agilent.Physics.PhysicsCulture.DefaultCulture;
            // A background thread does not keep the process alive if Stop is never called.
            monitorThread.IsBackground = true;
            monitorThread.Name = "Device " + handle.ToString() + " monitor";
        }

        // Clean up the safe handle.
        ~LOPowerMonitor() {
            cancel.SafeWaitHandle.DangerousRelease();
        }

        /// <summary>
        /// The thread is created in the constructor but waits until Start, so handlers can be
        /// attached before any event is raised.
        /// </summary>
        public void Start() {
            monitorThread.Start();
        }

        public void OnLOPowerChange(UInt32 handle, UInt32 loPower) {
            if (LOPowerChange != null)
                LOPowerChange(handle, loPower);
        }

        public void OnConditionChange(UInt32 handle, ExternalMixerUSB.MixerCondition condition) {
            if (ConditionChanged != null)
                ConditionChanged(handle, condition);
        }

        #endregion

        #region Private functions.

        private void Run() {
            ExternalMixerUSB.MixerCondition state = 0;
            int result = 0;

            while (running) {
                // Blocks until the mixer state changes or AbortHandle is signaled; a nonzero
                // result ends the loop.
                result = m_ExternalMixerUSB.waitForStateChange(ref state, AbortHandle);
                if (result != 0)
                    break;
                // only report the low LO masked version
                uint loPower = (uint)(state & ExternalMixerUSB.MixerCondition.LOPowered);

                OnLOPowerChange(handle, loPower);
                OnConditionChange(handle, state);
            }
            
            // A disconnect result is handled as a lost device and raises DeviceDisconnect; any other
            // nonzero result ends the thread without raising an event.
            if (ExternalMixerUSB.PHOENIX_ERROR_DEVICE_DISCONNECT == result)
                if (DeviceDisconnect != null)
                    DeviceDisconnect(this.handle);
        }

        public void Stop() {
            // Either path clears running before waking the wait, so the loop exits after the wait
            // returns; Join then blocks until Run finishes, so Stop must not be called from an
            // event handler on the monitor thread.
            if (using_abort) {
                running = false;
                cancel.Set();
            }
            else {
                running = false;
                m_ExternalMixerUSB.triggerAlarm();
            }
            monitorThread.Join();
        }

        #endregion
    }
}
