/*
 * Tracks which client key holds which pool index. A dictionary maps each key to its index, and an
 * AddressPool records the state, owner and timestamp of every index. Offer, Allocate and Release
 * update both structures together so the two stay in step. GetFree asks the pool for a free index
 * and, if none is left, runs Recycle once to release free or expired entries before asking again.
 */
using loggers;
using System;
using System.Collections.Generic;

namespace SolriTor.SimpleDhcp
{
    class AddressCache
    {
        public void Offer(String key, int idx)
        {
            _cache[key] = idx;
            _pool.Offer(idx, key);
        }

        public void Allocate(String key, int idx)
        {
            _cache[key] = idx;
            _pool.Allocate(idx, key);
        }

        public void Release(String key)
        {
            int idx = 0;
            // Unknown keys are ignored, so a second Release for the same key does nothing.
            if (_cache.TryGetValue(key, out idx))
            {
                _cache.Remove(key);
                _pool.Release(idx);
            }
        }

        public Boolean Exist(String key, out int idx)
        { 
            return _cache.TryGetValue(key, out idx);
        }

        public int GetFree()
        {
            int idx = _pool.GetFree();
            // An exhausted pool returns INVALID_INDEX (-1). Recycling once and asking again may
            // still return -1, which callers check.
            if (AddressPool.IsInvalid(idx))
            {
                Recycle(DateTime.Now);
                return _pool.GetFree();
            }
            return idx;
        }

        public Boolean IsFree(int idx, String key)
        {
            // Indices below 2 and from 255 up are rejected before any pool access. This also keeps
            // the array lookup in range when the index comes from a requested address's last
            // octet.
            if (AddressPool.IsInvalid(idx))
            {
                return false;
            }

            // An index counts as free for this key if nobody holds it, or if this same key already
            // has it offered or allocated. That lets a client be given back its own address.
            if (_pool.IsFree(idx))
            {
                return true;
            }

            if (_pool.IsOffering(idx, key))
            {
                return true;
            }

            if (_pool.IsAllocated(idx, key))
            {
                return true;
            }

            return false;
        }

        public void Recycle(DateTime now)
        {
            loger.Instance.Info("recycling now...");
            List<String> keys = new List<String>();
            int idx;
            // Keys are collected first and released after the loop, because Release removes from
            // _cache and changing a Dictionary during foreach throws.
            foreach (String key in _cache.Keys)
            {
                idx = _cache[key];
                loger.Instance.Info(idx + " current state: " + _pool[idx].state + "[" + _pool[idx].start + "]");
                // Entries are reclaimed if their slot is already FREE or their last Offer/Allocate
                // is at least DEFAULT_RECYCLE_INTERVAL ms old. A lease renewed through Allocate
                // gets a new start time and survives.
                if (_pool.IsFree(idx))
                {
                    keys.Add(key);
                    loger.Instance.Info(idx + " is free");
                }
                else if (_pool.IsExpired(idx, now))
                {
                    keys.Add(key);
                    loger.Instance.Info(idx + " is expired");
                }
            }
            loger.Instance.Info(keys.Count + " ip recycled.");
            foreach (String key in keys)
            {
                Release(key);
            }
        }

        private Dictionary<String, int> _cache = new Dictionary<String, int>();
        private AddressPool _pool = new AddressPool();
    }
}
