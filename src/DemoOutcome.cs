/*
 * Lists the three ways a demo run can end.
 */
namespace RenreTra;

internal enum DemoOutcome { Completed, Cancelled, Failed }
