using Xunit;

namespace Privobex.BuildMaster.SqlDateConverter
{
	public class UsageTests
	{
		[Fact]
		public void WrongArgumentCountPrintsUsage()
		{
			Assert.Equal(1, Program.Main(new string[0]));
			Assert.Equal(1, Program.Main(new[] { "a", "b" }));
		}
	}
}
