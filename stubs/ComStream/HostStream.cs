// Stand-in for the host's native COM IStream: wraps libtgcomstream.so (comstream.c). The host keeps
// its own reference to the native stream (an IntPtr); each call to 009 gets a fresh COM wrapper.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CalsaVel.Host.ComStream
{
    public static class HostStream
    {
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);

        delegate IntPtr CreateFn();
        delegate IntPtr CreateFromFn(byte[] data, int n);
        delegate long SizeFn(IntPtr p);
        delegate void CopyToFn(IntPtr p, byte[] buf);

        static readonly CreateFn create;
        static readonly CreateFromFn createFrom;
        static readonly SizeFn size;
        static readonly CopyToFn copyTo;

        // The library sits beside this assembly's original file (test runners may run a shadow copy).
        static HostStream()
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(HostStream).Assembly.CodeBase).LocalPath);
            IntPtr lib = dlopen(Path.Combine(dir, "libtgcomstream.so"), 2);
            if (lib == IntPtr.Zero) throw new DllNotFoundException(Path.Combine(dir, "libtgcomstream.so"));
            create = Fn<CreateFn>(lib, "ComStream_Create");
            createFrom = Fn<CreateFromFn>(lib, "ComStream_CreateFrom");
            size = Fn<SizeFn>(lib, "ComStream_Size");
            copyTo = Fn<CopyToFn>(lib, "ComStream_CopyTo");
        }

        static T Fn<T>(IntPtr lib, string name) where T : class
        {
            return (T)(object)Marshal.GetDelegateForFunctionPointer(dlsym(lib, name), typeof(T));
        }

        /// <summary>A new native stream, empty or holding data (positioned at its start).</summary>
        public static IntPtr Create(byte[] data = null)
        {
            return data == null ? create() : createFrom(data, data.Length);
        }

        /// <summary>A new COM wrapper over the native stream, as the host passes it to a COM call.</summary>
        public static IStream Wrap(IntPtr stream)
        {
            return (IStream)Marshal.GetObjectForIUnknown(stream);
        }

        public static byte[] Bytes(IntPtr stream)
        {
            byte[] data = new byte[size(stream)];
            copyTo(stream, data);
            return data;
        }

        /// <summary>Drops the host's reference.</summary>
        public static void Release(IntPtr stream)
        {
            Marshal.Release(stream);
        }
    }
}
