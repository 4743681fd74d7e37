/*
 * Keeps the per-address state for a 255-slot pool indexed by the last octet of an address. Each
 * slot holds a DhcpParms with its state, the owning client key and the time it was offered or
 * allocated; Offer, Allocate and Release overwrite all three together. Slots 0–4 start ALLOCATED
 * so GetFree skips them. GetFree scans upward for the first FREE slot, and IsExpired compares a
 * slot's timestamp with the recycle interval.
 */
using System;

namespace SolriTor.SimpleDhcp
{
    class DhcpParms
    {
        public DhcpParms()
        {
            state = IPState.FREE;
            chaddr = null;
            start = DateTime.MinValue;
        }

        /// <summary>
        /// Copy constructor used by the pool indexer, so callers receive a separate object rather
        /// than the live slot.
        /// </summary>
        public DhcpParms(DhcpParms x)
        {
            state = x.state;
            chaddr = x.chaddr;
            start = x.start;
        }

        public IPState state = IPState.FREE;
        public String chaddr = null;
        public DateTime start = DateTime.MinValue;
    }

    class AddressPool
    {
        private DhcpParms[] _pool = new DhcpParms[255];

        public AddressPool()
        {
            for (int i = 0; i < _pool.Length; ++i)
            {
                _pool[i] = new DhcpParms();
                // Indices 0 through 4 are marked ALLOCATED with no owner, so GetFree returns 5
                // first on a fresh pool.
                if (i < 5)
                {
                    _pool[i].state = IPState.ALLOCATED;
                }
            }
        }

        public Boolean IsExpired(int idx, DateTime now)
        {
            // DEFAULT_RECYCLE_INTERVAL is 3,660,000 ms, i.e. 3660 s, which is 60 s longer than the
            // 3600 s default lease. A slot whose start is MinValue always counts as expired.
            if ((now - _pool[idx].start).TotalMilliseconds >= DhcpConfigure.DEFAULT_RECYCLE_INTERVAL)
            {
                return true;
            }
            return false;
        }

        public int GetFree()
        {
            // The scan starts at 1 and returns the lowest FREE index, or INVALID_INDEX when all
            // 254 scanned slots are taken.
            for (int idx = 1; idx < _pool.Length; ++idx)
            {
                if (_pool[idx].state  == IPState.FREE)
                {
                    return idx;
                }
            }
            return INVALID_INDEX;
        }

        public void Allocate(int idx, String key)
        {
            _pool[idx].state = IPState.ALLOCATED;
            _pool[idx].chaddr = key;
            _pool[idx].start = DateTime.Now;
        }

        public void Offer(int idx, String key)
        {
            _pool[idx].state = IPState.OFFERING;
            _pool[idx].chaddr = key;
            _pool[idx].start = DateTime.Now;
        }

        public void Release(int idx)
        {
            _pool[idx].state = IPState.FREE;
            _pool[idx].chaddr = null;
            _pool[idx].start = DateTime.MinValue;
        }

        public DhcpParms this[int idx]
        {
            get
            {
                // Returns a copy, so changing the result leaves the pool untouched.
                return new DhcpParms(_pool[idx]);
            }
        }

        public String HardWare(int idx)
        {
            return _pool[idx].chaddr;
        }


        public Boolean IsFree(int idx)
        {
            return _pool[idx].state  == IPState.FREE;
        }

        public Boolean IsOffering(int idx, String key)
        {
            // chaddr is compared with == on strings, i.e. by value, so a slot matches only the
            // same hardware-address key.
            return (_pool[idx].state == IPState.OFFERING) && (_pool[idx].chaddr == key);
        }

        public Boolean IsAllocated(int idx, String key)
        {
            return (_pool[idx].state == IPState.ALLOCATED) && (_pool[idx].chaddr == key);
        }

        public Boolean IsAllocated(int idx)
        {
            return _pool[idx].state == IPState.ALLOCATED;
        }

        public const int INVALID_INDEX = -1;
        public static Boolean IsInvalid(int idx)
        {
            // Valid indices are 2 through 254; INVALID_INDEX (-1), 0 and 1 all fall outside.
            return (idx < 2) || (idx >= 255);
        }
    }
}
