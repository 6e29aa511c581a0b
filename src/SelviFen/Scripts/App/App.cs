namespace SelviFen.Scripts.App
{
    // 앱 상태
    public enum AppState
    {
        /// <summary>
        /// Pages follow this order: Policy, then Diagnose, then Done.
        /// </summary>
        Policy,     // Policy페이지
        Diagnose,   // 진단페이지
        Done,       // 결과페이지
    }

    public enum DNSCheckLogLevel
    {
        INFO,
        WARN,
        ERROR,
    }
}
