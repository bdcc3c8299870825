using RentaZa.Client;
using Xunit;

namespace RentaZa.Core.Tests;

public class OnizlemeTests
{
    [Fact]
    public void SelfTest_SELF_TEST_OK_yazar()
    {
        // The self-test moves RENTAZA_CONFIG_DIR to its own temp folder; put it back for the rest.
        var eskiKlasor = Environment.GetEnvironmentVariable("RENTAZA_CONFIG_DIR");
        var eskiCikti = Console.Out;
        var cikti = new StringWriter();
        Console.SetOut(cikti);
        try { Assert.Equal(0, PaketDogrulama.CalistirSelfTest("Linux")); }
        finally
        {
            Console.SetOut(eskiCikti);
            Environment.SetEnvironmentVariable("RENTAZA_CONFIG_DIR", eskiKlasor);
        }
        Assert.Contains("SELF_TEST_OK platform=Linux ", cikti.ToString());
    }
}
