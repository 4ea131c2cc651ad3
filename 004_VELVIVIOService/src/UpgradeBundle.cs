/*
 * Data holder: ID, source, destination, plan-to-path map and backup rules.
 */
using System.Collections.Generic;
using VELVIVIO;

class UpgradeBundle
{
    public long ID;
    public string source;
    public string destination;
    public Dictionary<string, string> mapPlanToPath;
    public List<BackupRule> rules;
}
