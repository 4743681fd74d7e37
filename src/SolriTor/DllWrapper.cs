/*
 * Loads a native module with LoadLibrary, turns its named exports into managed delegates of a
 * given type, and frees the module. Init must run first, since every lookup uses the handle it
 * stores.
 */
using System;
using System.Runtime.InteropServices;

namespace SolriTor
{
    public class DllWrapper
    {
        IntPtr dllHnd;
        public DllWrapper()
        {
        }

        [DllImport("Kernel32")]
        public static extern IntPtr GetProcAddress(IntPtr handle, string funcname);
        
        [DllImport("Kernel32")]
        public static extern IntPtr LoadLibrary(string name);

        [DllImport("Kernel32")]
        public static extern IntPtr FreeLibrary(IntPtr handle);

        public void Init(string moduleName)
        { 
            dllHnd = LoadLibrary(moduleName);
        }

        /// <summary>
        /// GetProcAddress is called on the handle that Init stored, and the pointer it returns is
        /// wrapped as a delegate of type t.
        /// </summary>
        public Delegate GetFunctionAddress(string functionName, Type t)
        {
            IntPtr ptr = GetProcAddress(dllHnd, functionName);

            return Marshal.GetDelegateForFunctionPointer(ptr, t);
        }

        public void Finit()
        {
            FreeLibrary(dllHnd);
            dllHnd = new IntPtr(0);
        }
    }
}
