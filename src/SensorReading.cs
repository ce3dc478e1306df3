/*
 * Declares a flat record for one sensor reading, with nullable value.
 */
namespace RenreTra;

public record SensorReading(string Id, string Device, string Group, string Name, string Kind, double? Value, string Unit);
