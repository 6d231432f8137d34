using System;
using System.IO;
using System.Runtime.InteropServices;
using KeraLua;

namespace Britetec
{
    /// <summary>
    /// Added: the development mode's script compiler. A Lua script (an .al2 file) is compiled to
    /// Lua bytecode, which the operation panel sends to the device as the script to run. The Lua
    /// runtime comes with the KeraLua package; when it can't be loaded, creating the compiler throws
    /// LuaCompilerException and App leaves script development off.
    /// </summary>
    public sealed class LuaCompiler
    {
        public LuaCompiler()
        {
            try
            {
                using (new Lua())
                {
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                throw new LuaCompilerException("The Lua runtime could not be loaded: " + e.Message, e);
            }
        }

        /// <summary>
        /// Returns the bytecode of the script; a syntax error throws with Lua's message (its line
        /// number included).
        /// </summary>
        public byte[] Compile(string script)
        {
            using (var lua = new Lua())
            {
                if (lua.LoadString(script ?? string.Empty, "script") != LuaStatus.OK)
                {
                    throw new LuaCompilerException(lua.ToString(-1));
                }

                using (var bytecode = new MemoryStream())
                {
                    lua.Dump((state, data, size, userData) =>
                    {
                        var chunk = new byte[(int)size];
                        Marshal.Copy(data, chunk, 0, chunk.Length);
                        bytecode.Write(chunk, 0, chunk.Length);
                        return 0;
                    }, IntPtr.Zero, false);
                    return bytecode.ToArray();
                }
            }
        }
    }

    public sealed class LuaCompilerException : Exception
    {
        public LuaCompilerException(string message)
            : base(message)
        {
        }

        public LuaCompilerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
