/*
 * Compares two System.Version values up to a chosen depth (major only, major and minor, up to
 * build, or all four parts) by rebuilding shorter Version objects from just the wanted parts and
 * comparing those. Null arguments, and negative parts that the chosen depth needs, are rejected
 * with exceptions before any comparison is made.
 */
using System;
using Microsoft;

namespace Torritix.UnifiedAgent.RemotePlugin.Common.Helpers
{
    /// <summary>
    /// Helper for version comparion
    /// </summary>
    public static class VersionExtensions
    { 
        /// <summary>
        /// Compare versions
        /// </summary> 
        /// <returns><see cref="int"/> comparison result of the selected parts; -1 for an unknown option</returns>
        public static int CompareVersion(this Version version, Version otherVersion, VersionComparionOption versionComparionOption)
        {
            // Requires.NotNull throws ArgumentNullException, so null versions fail here rather
            // than inside the switch.
            Requires.NotNull(version, nameof(version));
            Requires.NotNull(otherVersion, nameof(otherVersion));
            // Verify.Operation throws InvalidOperationException when its condition is false; the
            // message prints all four parts of both versions, where an unset Build or Revision
            // shows as -1.
            Verify.Operation(version.Major>=0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
            Verify.Operation(otherVersion.Major >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
            Verify.Operation(version.Minor >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
            Verify.Operation(otherVersion.Minor >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
            // Each case checks only the parts it compares, so a two-part version such as 1.2 is
            // accepted for Major and Minor but rejected for Build and Patch.
            switch (versionComparionOption)
            {
                case VersionComparionOption.Major:
                    // Only the major numbers count, so 1.9 against 1.0 gives 0.
                    return version.Major.CompareTo(otherVersion.Major);
                case VersionComparionOption.Minor:
                    // Two-part Versions drop build and revision, so 1.2.9 against 1.3.0 compares
                    // 1.2 with 1.3 and gives -1.
                    return new Version(version.Major, version.Minor).CompareTo(new Version(otherVersion.Major, otherVersion.Minor));
                case VersionComparionOption.Build:
                    // Build is -1 on a Version made from "1.2", so a Build comparison of a
                    // two-part version throws here.
                    Verify.Operation(version.Build >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
                    Verify.Operation(otherVersion.Build >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
                    return new Version(version.Major, version.Minor, version.Build).CompareTo(new Version(otherVersion.Major, otherVersion.Minor, otherVersion.Build));
                case VersionComparionOption.Patch:
                    Verify.Operation(version.Build >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
                    Verify.Operation(otherVersion.Build >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
                    Verify.Operation(version.Revision >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
                    Verify.Operation(otherVersion.Revision >= 0, $"Invalid Inputs version: {version.Major}.{version.Minor}.{version.Build}.{version.Revision}, otherVersion: {otherVersion.Major}.{otherVersion.Minor}.{otherVersion.Build}.{otherVersion.Revision}");
                    return new Version(version.Major, version.Minor, version.Build, version.Revision).CompareTo(new Version(otherVersion.Major, otherVersion.Minor, otherVersion.Build, otherVersion.Revision));
                default:
                    break;
            }
            // Reached only when the option is none of the four named values, for example
            // (VersionComparionOption)7.
            return -1;
        } 
    }

    /// <summary>
    /// Defines the comparison option
    /// </summary>
    public enum VersionComparionOption
    {
        /// <summary>
        /// format - {n:n}
        /// </summary>
        Major,
        /// <summary>
        /// format - {n:n}
        /// </summary>
        Minor,
        /// <summary>
        /// format - {n:n:n}
        /// </summary>
        Build,
        /// <summary>
        /// format - {n:n:n:n}
        /// </summary>
        Patch
    }
}
