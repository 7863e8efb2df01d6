/*
 * Tags a log message with the LIS operation it concerns; Order is the default.
 */
namespace PelreTo.LisLayer.LisEventArgs;

public enum Location { Order, Result, Test }
