/*
 * SID is zero, so an unset BarcodeSource reads as SID.
 */
namespace PelreTo.Evaluators.Orphee;

public enum BarcodeSource { SID, PID, ID }
