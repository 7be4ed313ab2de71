// Stand-in for the fire cloud (placeholder until the stand-in lands).
namespace CloudServer
{
	public static class Program
	{
		public static void Main(string[] args) { }
	}
}
