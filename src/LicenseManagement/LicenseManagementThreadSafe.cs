/*
 * Wraps one LicenseManagement instance and exposes its licence, firmware, device-identity and
 * feature queries through ILicenseManager and IFeatureManager. Each forwarded call runs under a
 * monitor lock on the wrapper itself, so callers that go through this wrapper never run two
 * implementation calls at once. Every member except the camera-board query and the camera-type
 * handler forwards straight to the wrapped object and returns its result unchanged. The
 * camera-type handler stores the reported type in a local field, and HasCameraBoardNewAdvOrSdram
 * answers from that field instead of asking the implementation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Alrinor.Scanning;
using Alrinor.Scanning.Hardware;

namespace Alrinor.Scanning.P20.LicenseManagement
{
    /// <summary>
    /// The lock object is the wrapper instance, so outside code that locks on the same object also
    /// contends with these calls. Code that calls the wrapped LicenseManagement directly bypasses
    /// the lock entirely.
    /// </summary>
    public class LicenseManagementThreadSafe : ILicenseManager, IFeatureManager
    {
        /// <summary>
        /// The single object that every forwarded call reaches. It is readonly, so it is fixed at
        /// construction and shared with whoever supplied it.
        /// </summary>
        private readonly LicenseManagement implementation;

        /// <summary>
        /// Holds the last camera type reported through VectorCameraTypeAvailableEventHandler. It
        /// starts at HD1920, so HasCameraBoardNewAdvOrSdram reads false until a message with one of
        /// the two 3840 types arrives.
        /// </summary>
        private VectorCameraType vectorCameraType = VectorCameraType.HD1920;

        /// <summary>
        /// NoInlining on this and every accessor keeps each one a separate method frame that the
        /// JIT will not inline into its callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseManagementThreadSafe(LicenseManagement implementation)
        {
            this.implementation = implementation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateLicenseKey(string key)
        {
            // The lock is released as soon as the implementation returns. A validation result can
            // therefore be outdated by a concurrent SetLicenseKey before the caller acts on it.
            lock (this)
            {
                return implementation.ValidateLicenseKey(key);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLicenseKey(string key)
        {
            // Monitor locks are reentrant. If the implementation raises LicenceChange
            // synchronously during this call, handlers run on this thread with the lock still
            // held. Such a handler can call back into the wrapper, but other threads block until
            // it finishes.
            lock (this)
            {
                implementation.SetLicenseKey(key);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearAllApplicationKeys()
        {
            lock (this)
            {
                implementation.ClearAllApplicationKeys();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetLicenceKeys()
        {
            // Only the retrieval is guarded. Whatever the caller does with the returned list
            // happens after the lock is released.
            lock (this)
            {
                return implementation.GetLicenceKeys();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearDemoFlag()
        {
            lock (this)
            {
                implementation.ClearDemoFlag();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetMaintenanceDate()
        {
            lock (this)
            {
                return implementation.GetMaintenanceDate();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Tuple<bool, Version> CheckFirmwarePackage(string pathToPackage)
        {
            lock (this)
            {
                return implementation.CheckFirmwarePackage(pathToPackage);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateFirmwarePackage(string pathToPackage)
        {
            lock (this)
            {
                return implementation.ValidateFirmwarePackage(pathToPackage);
            }
        }

        public string AppsVersionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Property getters take the same lock, so a property read never overlaps a
                // forwarded method call. Two reads in a row can still see different states if
                // another thread changes something in between.
                lock (this)
                {
                    return implementation.AppsVersionInfo;
                }
            }
        }

        public Version OverAllFwPackageVersionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.OverAllFwPackageVersionInfo;
                }
            }
        }

        public string SerialNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.SerialNumber;
                }
            }
        }

        public ScannerType ScannerType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.ScannerType;
                }
            }
        }

        public string EquipmentNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.EquipmentNumber;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateScanner(string firmwareFileName)
        {
            // The update runs entirely while the lock is held. Every locking member of this
            // wrapper waits until it returns, but HasCameraBoardNewAdvOrSdram and the camera-type
            // handler do not wait.
            lock (this)
            {
                return implementation.UpdateScanner(firmwareFileName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetCurrentDate()
        {
            lock (this)
            {
                return implementation.GetCurrentDate();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCurrentDate(DateTime dateTime)
        {
            lock (this)
            {
                implementation.SetCurrentDate(dateTime);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEquipmentNo(string equipmentNo)
        {
            lock (this)
            {
                implementation.SetEquipmentNo(equipmentNo);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ulong GetUniqueId()
        {
            lock (this)
            {
                return implementation.GetUniqueId();
            }
        }

        public bool DemoModeActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.DemoModeActive;
                }
            }
        }

        public bool ProductionModeActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.ProductionModeActive;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReloadFeatures()
        {
            lock (this)
            {
                // Because feature getters on this wrapper take the same lock, a read made through
                // the wrapper from another thread cannot run during the reload. It sees the state
                // either before it or after it.
                implementation.ReloadFeatures();
            }
        }

        public bool IsCameraSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsCameraSupported;
                }
            }
        }

        public float MaxRangeSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.MaxRangeSupported;
                }
            }
        }

        public bool IsMaxRangeSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsMaxRangeSupported;
                }
            }
        }

        public bool IsFullSpeedSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsFullSpeedSupported;
                }
            }
        }

        public bool IsCompensationSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsCompensationSupported;
                }
            }
        }

        public bool ResectionSetupMethodSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.ResectionSetupMethodSupported;
                }
            }
        }

        public bool SetAzimuthSetMethodSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.SetAzimuthSetMethodSupported;
                }
            }
        }

        public bool IsPhaseBased
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsPhaseBased;
                }
            }
        }

        public bool IsCheckAndAdjustSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsCheckAndAdjustSupported;
                }
            }
        }

        public bool IsApiEnabledSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsApiEnabledSupported;
                }
            }
        }

        public bool HasFiberLaser
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.HasFiberLaser;
                }
            }
        }

        public bool HasCameraFilterV2
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.HasCameraFilterV2;
                }
            }
        }

        public bool HasMetalCoatedPrism
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.HasMetalCoatedPrism;
                }
            }
        }

        public bool IsExtCameraSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.IsExtCameraSupported;
                }
            }
        }

        public bool HasCameraBoardNewAdvOrSdram
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Computed here from the stored camera type, without the lock and without asking
                // the implementation. After a message carrying HD3840Fov or HD3840ExtendedFov this
                // returns true; with the initial HD1920, or any other type, it returns false.
                return vectorCameraType == VectorCameraType.HD3840ExtendedFov
                       || vectorCameraType == VectorCameraType.HD3840Fov;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void VectorCameraTypeAvailableEventHandler(VectorCameraTypeMessage args)
        {
            // Writes the field without taking the lock. The angle-ring handler below differs: it
            // forwards into the implementation under the lock.
            vectorCameraType = args.VectorCameraType;
        }

        public bool HasEpcRingBoard
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.HasEpcRingBoard;
                }
            }
        }

        public double TotalPhysicalMemoryInGB
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.TotalPhysicalMemoryInGB;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AngleRingBoardTypeAvailableEventHandler(AngleRingBoardTypesMessage args)
        {
            lock (this)
            {
                implementation.AngleRingBoardTypeAvailableEventHandler(args);
            }
        }

        public event EventHandler LicenceChange
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Only adding and removing the subscription is serialized here. The event itself
                // is raised inside the implementation.
                lock (this)
                {
                    implementation.LicenceChange += value;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                lock (this)
                {
                    implementation.LicenceChange -= value;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateBaseboardVersion()
        {
            lock (this)
            {
                return implementation.ValidateBaseboardVersion();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateUnlockingKey(string key)
        {
            lock (this)
            {
                return implementation.ValidateUnlockingKey(key);
            }
        }

        public event EventHandler FeatureChange
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // FeatureChange subscriptions are attached to the implementation's LicenceChange
                // event. A FeatureChange handler is therefore invoked whenever LicenceChange is
                // raised, and removing it takes it off that same event.
                lock (this)
                {
                    implementation.LicenceChange += value;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                lock (this)
                {
                    implementation.LicenceChange -= value;
                }
            }
        }

        public bool HasWirelessConnections
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.HasWirelessConnections;
                }
            }
        }

        public bool HasBaseboard3
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (this)
                {
                    return implementation.HasBaseboard3;
                }
            }
        }
    }
}
