/*
 * Hooks a callback onto a queue's change delegate, which it reads and writes through a reflected
 * field, and runs it while attached. On each change it cancels guarded departures for Actor on the
 * lot given by AutoCenterLot, passing whether that lot has a paid service. Attach returns false
 * and Detach does nothing when the field was not found.
 */
using System;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.SimIFace;

namespace VelvaLia.DriveLife
{
    public partial class DriveLifeController
    {
        private sealed partial class AutoCenterCustomerQueueGuard
        {
            internal bool Attach()
            {
                if (mQueueChangedField == null) return false;
                // A null current value is allowed, because Delegate.Combine with null returns
                // mCallback alone.
                Delegate current = mQueueChangedField.GetValue(Queue) as Delegate;
                mQueueChangedField.SetValue(Queue, Delegate.Combine(current, mCallback));
                return true;
            }

            internal void Detach()
            {
                if (mQueueChangedField == null) return;
                try
                {
                    // Delegate.Remove drops only the last matching copy of mCallback, so attaching
                    // twice needs two detaches. Any failure here is swallowed.
                    Delegate current = mQueueChangedField.GetValue(Queue) as Delegate;
                    mQueueChangedField.SetValue(Queue,
                        Delegate.Remove(current, mCallback));
                }
                catch { }
            }

            private void OnChanged()
            {
                // Cancelling departures can change the queue again and fire this handler inside
                // itself. The flag turns that inner call into a no-op, and the finally block
                // clears it even after a logged error. A ResetException is rethrown instead of
                // logged.
                if (mHandling) return;
                mHandling = true;
                try
                {
                    Lot managedLot = AutoCenterLot();
                    CancelAutoCenterGuardedDepartures(
                        Actor, managedLot, AutoCenterHasPaidServiceOnLot(managedLot));
                }
                catch (ResetException) { throw; }
                catch (Exception exception)
                {
                    Log("SERVICE CUSTOMER QUEUE GUARD ERROR " + exception.GetType().Name);
                }
                finally
                {
                    mHandling = false;
                }
            }
        }

        private struct PerformanceSliceCost
        {
            public long Calls;
            public long TotalMilliseconds;
            public uint MaxMilliseconds;
        }
    }
}
