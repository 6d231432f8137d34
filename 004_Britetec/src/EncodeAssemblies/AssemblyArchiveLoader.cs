/*
 * Loads .NET assemblies from a packed archive beside the executable and supplies them to the
 * runtime through AppDomain.AssemblyResolve. The archive holds a 4-byte big-endian count, then,
 * for each assembly, a 4-byte big-endian length followed by that many bytes. Every byte is XORed
 * with the next output of a 32-bit xorshift generator kept in _seed, so bytes must be decoded
 * strictly in file order. Resolution then matches each requested name against the assemblies in
 * the list.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

namespace EncodeAssemblies
{
    class AssemblyArchiveLoader
    {
        private List<Assembly> _assemblies = new List<Assembly>();
        /// <summary>
        /// Every decoded byte advances this generator state, so decoding lines up only when Load
        /// starts reading at the beginning of the file from this initial state.
        /// </summary>
        private UInt32 _seed = 0x485ECB78;

        public AssemblyArchiveLoader(string archiveFilename)
        {
            var filePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var fullArchivePath = Path.Combine(filePath, archiveFilename);
            // With no archive, the list stays empty and every resolve request returns null.
            if (File.Exists(fullArchivePath))
            {
                Load(fullArchivePath);
            }
        }

        public void RegisterAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        public void Load(string filename)
        {
            var fileStream = File.OpenRead(filename);

            var numAssemblies = 0;
            // The bytes are combined most significant first; decoded bytes 00 00 00 03 give a
            // count of 3.
            numAssemblies = (numAssemblies << 8) | ReadDecodedByte(fileStream);
            numAssemblies = (numAssemblies << 8) | ReadDecodedByte(fileStream);
            numAssemblies = (numAssemblies << 8) | ReadDecodedByte(fileStream);
            numAssemblies = (numAssemblies << 8) | ReadDecodedByte(fileStream);

            for (int n = 0; n < numAssemblies; ++n)
            {
                var len = 0;
                len = (len << 8) | ReadDecodedByte(fileStream);
                len = (len << 8) | ReadDecodedByte(fileStream);
                len = (len << 8) | ReadDecodedByte(fileStream);
                len = (len << 8) | ReadDecodedByte(fileStream);

                var rawAssembly = new byte[len];
                var index = 0;
                // Read may return fewer bytes than requested, so the loop keeps reading until all
                // len bytes are filled.
                while (index < len)
                {
                    index += ReadDecodedBytes(fileStream, rawAssembly, index, len - index);
                }
                // Loads the image straight from memory rather than from a file path.
                var assembly = Assembly.Load(rawAssembly);
                _assemblies.Add(assembly);
            }
        }

        public Assembly GetByFullName(string fullname)
        {
            var aname = new AssemblyName(fullname);
            foreach (var asm in _assemblies)
            {
                // Compares the requested reference against each loaded definition's name, and the
                // first match wins.
                if (AssemblyName.ReferenceMatchesDefinition(aname, asm.GetName()))
                {
                    return asm;
                }
            }
            System.Diagnostics.Trace.WriteLine("WARNING: Could not find matching assembly for: " + fullname);
            // Returning null lets the runtime report its normal failure to load the assembly.
            return null;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return GetByFullName(args.Name);
        }

        private byte ReadDecodedByte(FileStream fileStream)
        {
            var nextByte = fileStream.ReadByte();
            // ReadByte returns -1 at end of stream, so a truncated header or length stops the load
            // with an exception.
            if (nextByte < 0)
            {
                throw new Exception("End of file");
            }
            return (byte)(nextByte ^ NextDecoderByte());
        }

        private int ReadDecodedBytes(FileStream fileStream, byte[] buf, int offset, int count)
        {
            var b = new byte[count];
            var numRead = fileStream.Read(b, 0, count);
            // Only the bytes actually read are decoded, which keeps the keystream aligned with the
            // file position.
            for (int i = 0; i < numRead; ++i)
            {
                buf[offset + i] = (byte)(b[i] ^ NextDecoderByte());
            }
            return numRead;
        }

        private byte NextDecoderByte()
        {
            // This is xorshift32 with shifts 13, 17 and 5; only the low 8 bits of each new state
            // are used as the key byte.
            _seed ^= (_seed << 13);
            _seed ^= (_seed >> 17);
            _seed ^= (_seed << 5);
            return (byte)(_seed & 0xFF);
        }
    }
}
