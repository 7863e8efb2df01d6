/*
 * Contract for one migration: a Version, a Description, and Up and Down actions.
 */
using System;

namespace PelreTo.DatabaseLayer.Migrations
{
    public interface IMigration
    {
        Version Version { get; }
        string Description { get; }
        void Up();
        void Down();
    }
}
