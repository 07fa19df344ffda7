/*
 * Checks that an imported Body mesh and its per-vertex visibility mask match fixed SHA-256
 * fingerprints. Validate first requires a readable mesh with exactly ExpectedVertexCount vertices
 * and a mask of the same length. It then hashes the vertex positions and the mask bytes and throws
 * on any mismatch. It returns a copy of the mask.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;

namespace SELVOLIN.JesterCryV5
{
    // The imported mask is source-bound to the positions/order of the accepted source Body mesh.
    public static class V5ImportedVisibilityGuard
    {
        /// <summary>
        /// The mask must hold one byte for each of these vertices.
        /// </summary>
        public const int ExpectedVertexCount = 15864;
        public const string ExpectedSourceBlendSha256 =
            "B7FE7C3574235353C5637B5426324A40452315B24EEBE2E6DA14439C4D6A0A1B";
        public const string ExpectedPositionSha256 =
            "1CACCDE847047BE627D54A73C5D2415761FE7F53D81A01B01B208B9257439563";
        /// <summary>
        /// This matches the hash Plugin requires for the mask file before loading it.
        /// </summary>
        public const string ExpectedRegionBitsSha256 =
            "AB79EACE538EEED37031B9CE9ADE92BEF39B79CAC7CCEA8E728AEB8D4039C9A5";

        public static byte[] Validate(Mesh importedBody, byte[] importedRegionBits)
        {
            // isReadable is required because Unity cannot return vertices from a mesh whose CPU
            // data was discarded.
            if (!importedBody || !importedBody.isReadable
                || importedBody.vertexCount != ExpectedVertexCount
                || importedRegionBits == null || importedRegionBits.Length != ExpectedVertexCount)
                throw new ArgumentException("Unexpected imported Body mesh or visibility fixture.");
            Vector3[] positions = importedBody.vertices;
            // Each vertex takes 12 bytes, x, y, z as four-byte floats: vertex 2's y lands at
            // offset 2*12+1*4 = 28.
            byte[] positionBytes = new byte[positions.Length * 12];
            for (int i = 0; i < positions.Length; i++)
            {
                float[] coordinates = { positions[i].x, positions[i].y, positions[i].z };
                for (int c = 0; c < coordinates.Length; c++)
                {
                    byte[] b = BitConverter.GetBytes(coordinates[c]);
                    // Bytes are forced into little-endian order so the hash does not depend on the
                    // machine.
                    if (!BitConverter.IsLittleEndian) Array.Reverse(b);
                    Buffer.BlockCopy(b, 0, positionBytes, i * 12 + c * 4, 4);
                }
                // Regions must lie in 0 to 7; the check shares the position loop.
                if (importedRegionBits[i] > 7)
                    throw new ArgumentException("Unknown visibility region.");
            }
            string actual;
            using (SHA256 sha = SHA256.Create())
                actual = BitConverter.ToString(sha.ComputeHash(positionBytes)).Replace("-", "");
            if (actual != ExpectedPositionSha256)
                throw new InvalidOperationException("Imported Body positions/order differ from the verified mask fixture.");
            using (SHA256 sha = SHA256.Create())
                actual = BitConverter.ToString(sha.ComputeHash(importedRegionBits)).Replace("-", "");
            if (actual != ExpectedRegionBitsSha256)
                throw new InvalidOperationException("Visibility mask bytes differ from the verified source mask remap.");
            // The copy keeps later edits by the caller from changing the array that was passed in.
            return (byte[])importedRegionBits.Clone();
        }
    }
}
