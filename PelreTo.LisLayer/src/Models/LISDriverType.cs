/*
 * Chooses the LIS transport; HTTP, as the first member, is the default.
 */
namespace PelreTo.LisLayer.Models;

public enum LISDriverType
{
    HTTP,
    SQLServer
}
