/*
 * Defines fixed SHA-256 digests as compile-time string constants, grouped into three static
 * classes. The classes hold no state or methods, so the values can only be read, never changed at
 * run time.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MagicaCloth2;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Security.Cryptography;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanmeVio
{
    public static class BuildContract
    {
        /// <summary>
        /// Each digest is 64 uppercase hex characters with no separators. Because these are public
        /// const fields, other assemblies copy the values in when they compile, so changing one
        /// here also means rebuilding any assembly that reads it.
        /// </summary>
        public const string BundleSHA256 = "6C2E51EEEA7BBCED0BBEB7A14C2A28023B8274F90955D792F099B57D41B89709";
        public const string MaskSHA256 = "AB79EACE538EEED37031B9CE9ADE92BEF39B79CAC7CCEA8E728AEB8D4039C9A5";
        public const string SourceSHA256 = "B7FE7C3574235353C5637B5426324A40452315B24EEBE2E6DA14439C4D6A0A1B";
    }

    public static class SilverBuildContract
    {
        public const string BundleSHA256 = "D5C52519793EE054BC64212FD20D1DFF0AE4CBACAFA4331109AE7E9241550738";
        public const string MaskSHA256 = "337E81265C4DFF00EEF9A26B42CC2C8B734199B9EF87595EEABBB22EB50C3790";
    }

    internal static class ZalriroWolfCloakBuildContract
    {
        /// <summary>
        /// This class is internal, so only code in the same assembly can read this value.
        /// </summary>
        internal const string BundleSHA256 = "C1915510D2676F2EA1C48547D64E531E661FA00926F3AA7C2FFE8A1AE5152F42";
    }
}
