namespace SelviFen.Scripts.App.Diag.HealthCheck
{
	/// <summary>
	/// Values are grouped by hundreds: 1 is OS, 1xx crash dumps, 2xx installation, 3xx hardware,
	/// 4xx running programs.
	/// </summary>
	public enum DiagHelthProblemType
	{
		UnsupportedOS = 1,

        RecentCrashDumpInDay = 100 + 1,
        RecentCrashDumpInWeek = 100 + 2,
        RecentCrashDumpInMonth = 100 + 3,

        NotFoundProgram = 200 + 1,
        NotFoundScheme = 200 + 2,
		NotFoundLauncherJson = 200 + 3,
        FailedToLoadScheme = 200 + 4,
        MissingFile = 200 + 5,
        FileHashMismatch = 200 + 6,
        FileInUse = 200 + 7,
        UnverifiedInstallation = 200 + 8,

        Arm64Architecture = 300 + 1,
        UnsupportedArchitecture = 300 + 2,

        LessTotalMemory = 300 + 11,
        LessAvailableMemory = 300 + 12,

        LessAvailableDisk = 300 + 21,

        LauncherIsRunnning = 400 + 1,
        ClientIsRunnning = 400 + 2,
    }
}
