/*
 * Defines nine static BooleanSwitch instances, one for each logging area: scan, tally, tally
 * verify, change journal, backup, shadow copy, scheduler, miscellaneous and upgrade. All nine are
 * created before the class is first used. Each one reads its on or off state from the application
 * configuration file by switch name, and it stays off when the file has no entry for that name.
 */
using System.Diagnostics;

internal class DebugTraceSwitches
	{
		public DebugTraceSwitches ()
		{
		}
	
		/// <summary>
		/// The first argument is the key looked up in the configuration file, so renaming it turns
		/// the switch off until the config entry is renamed too.
		/// </summary>
		public static BooleanSwitch appSwitchLogScan = 
			new BooleanSwitch("LogScanSwitch", "Switch in config file");
		public static BooleanSwitch appSwitchLogTally = 
			new BooleanSwitch("LogTallySwitch", "Switch in config file");
		public static BooleanSwitch appSwitchLogTallyVerify = 
			new BooleanSwitch("LogTallyVerifySwitch", "Switch in config file");
		public static BooleanSwitch appSwitchLogChangeJournal = 
			new BooleanSwitch("LogChangeJournalSwitch", "Switch in config file");
		public static BooleanSwitch appSwitchLogBackup = 
			new BooleanSwitch("LogBackupSwitch", "Switch in config file");
		public static BooleanSwitch appSwitchLogBackupShadowCopy = 
			new BooleanSwitch("LogBackupShadowCopySwitch", "Switch in config file");
		public static BooleanSwitch appSwitchLogScheduler = 
			new BooleanSwitch("LogSchedulerSwitch", "Switch in config file");
		public static BooleanSwitch appSwitchLogMiscellaneous = 
			new BooleanSwitch("LogMiscellaneousSwitch", "Switch in config file");
        public static BooleanSwitch appSwitchLogUpgrade =
            new BooleanSwitch("LogUpgradeSwitch", "Switch in config file");
		}
