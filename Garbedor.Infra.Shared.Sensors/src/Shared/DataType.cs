/*
 * Holds string keys whose values equal their own names. Because they are const, each value is
 * copied into every assembly that uses it at compile time, so changing a value needs those callers
 * rebuilt before they agree with it.
 */
namespace Garbedor.Infra.Shared
{
    public static class DataType
    {
        public const string Frequency = "Frequency";
        public const string NetworkId = "NetworkId";
        public const string CredentialInfoName = "CredentialInfoName";
        public const string PatternMatchList = "PatternMatchList";
        public const string CheckpointList = "CheckpointList";
        public const string Username = "Username";
        public const string StringLengthLong = "StringLengthLong";
        public const string StringLengthNormal = "StringLengthNormal";
        public const string StringLengthShort = "StringLengthShort";
        public const string ContentUpdateSnmp = "ContentUpdateSnmp";
        public const string ContentUpdateWmi = "ContentUpdateWmi";
        public const string PerformanceCounterCategory = "PerformanceCounterCategory";
        public const string PerformanceCounterName = "PerformanceCounterName";
        public const string PerformanceCounterInstance = "PerformanceCounterInstance";
        public const string LinuxNetworkInterface = "LinuxNetworkInterface";
    }
}
