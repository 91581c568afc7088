/*
 * Defines the callback shape for logging: a message plus member name, file path and line number.
 */
#pragma warning disable CA1852
namespace DeviceIdentity;
    public delegate void DeviceIdentityLogSink(string message, string memberName, string filePath, int lineNumber);

#pragma warning restore CA1852
