/*
 * Holds one Queue row, mapped from the vism_seq alias.
 */
using PelreTo.LisLayer.Models;

namespace PelreTo.LisSqlServerDriver.Models
{
    public class Queue
    {
        public string SampleNumber { get; set; } = "";
    }
}
