namespace implement.Networking
{
	public static class ApiConf
	{
		public static class PCUpdateInfo
		{
			[System.Serializable]
			public class Request : ApiRequest
			{
                /// <summary>
                /// Always "22"; only app_version changes between requests to /conf.
                /// </summary>
                public string p { get { return "22"; } }
                public string app_version { set; get; }

                public override string Path { get { return "/conf"; } }
                public override string ToString_Short() { return "p22"; }

                public Request(string version)
                {
                    app_version = version;
                }
			}

			[System.Serializable]
			public class Response : ApiResponse
			{
                /// <summary>
                /// Filled from the /conf reply; members are read by name.
                /// </summary>
                public int result { set; get; }
                public string hash { set; get; }
                public string version { set; get; }
                public string file { set; get; }
                public string v_check { set; get; }
                public string v_check_url { set; get; }
                public string v_check_url2 { set; get; }
			}
		}
	}
}
