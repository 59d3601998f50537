// Stand-in for the rsync signature helper of the Duplicati SharpRSync library (outside code, not
// served). A signature holds, for each 2048-byte block of a file, the block's rolling (Adler-32
// style) checksum and its MD5; sigHash is the MD5 of the signature and fileHash that of the file.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Duplicati.Library.SharpRSync.Streaming
{
    public class GenerateSigResult
    {
        public string fileHash;
        public string sigHash;
        public long fileLength;
    }

    public static class Helper
    {
        private const int BLOCK_SIZE = 2048;

        /// <summary>
        /// The signature of the file; it is written to signaturePath unless that is empty.
        /// </summary>
        public static GenerateSigResult generateSignature(string path, bool computeFileHash, bool computeSigHash, string signaturePath)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return generateSignature(input, signaturePath);
            }
        }

        public static GenerateSigResult generateSignature(Stream input, string signaturePath)
        {
            using (MD5 fileMd5 = MD5.Create())
            using (MD5 blockMd5 = MD5.Create())
            using (MemoryStream signature = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(signature);
                writer.Write(BLOCK_SIZE);
                byte[] block = new byte[BLOCK_SIZE];
                long length = 0;
                int read;
                while ((read = fill(input, block)) > 0)
                {
                    fileMd5.TransformBlock(block, 0, read, null, 0);
                    length += read;
                    uint a = 1, b = 0;
                    for (int i = 0; i < read; i++)
                    {
                        a = (a + block[i]) % 65521;
                        b = (b + a) % 65521;
                    }
                    writer.Write((b << 16) | a);
                    writer.Write(blockMd5.ComputeHash(block, 0, read));
                }
                fileMd5.TransformFinalBlock(new byte[0], 0, 0);
                writer.Flush();
                if (!String.IsNullOrEmpty(signaturePath))
                {
                    File.WriteAllBytes(signaturePath, signature.ToArray());
                }
                return new GenerateSigResult { fileHash = hex(fileMd5.Hash), sigHash = hex(blockMd5.ComputeHash(signature.ToArray())), fileLength = length };
            }
        }

        private static int fill(Stream input, byte[] block)
        {
            int total = 0, read;
            while (total < block.Length && (read = input.Read(block, total, block.Length - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        private static string hex(byte[] hash)
        {
            return string.Concat(hash.Select(x => x.ToString("x2")));
        }
    }
}
