/*
 * Declares the database-server operations for running scripts and for reading or updating the
 * stored schema version.
 */
using System;
using System.Xml.Serialization;
using System.Data.Common;

namespace BravaTia
{
    public interface IDBServer
    {
        bool ExecuteScript(string scriptContent);
        void BuildUpgradeScriptsList();
        void ExecuteScripts(int startIndex);
        int ExecuteDecider();
        Version QueryVersion();
        bool UpdateVersion();
    }
}
