// Stand-in for Jotunn: the network-compatibility attribute that the plug-in carries. The plug-in
// imports Jotunn.Extensions and calls nothing in it, so that namespace holds one empty class.
using System;

namespace Jotunn.Utils {
 public enum CompatibilityLevel{EveryoneMustHaveMod}
 public enum VersionStrictness{Patch}
 [AttributeUsage(AttributeTargets.Class)] public sealed class NetworkCompatibility:Attribute{public NetworkCompatibility(CompatibilityLevel level,VersionStrictness strictness){}}
}
namespace Jotunn.Extensions {
 public static class ImportedOnly{}
}
