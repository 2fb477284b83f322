/*
 * Checks that the Azure provider lists catalogue model ids as selectable and gives each deployment
 * a context window by its name: 1,000,000 and 100,000 here.
 */
using OpenTap.Ai.Providers.AzureFoundry;

namespace OpenTap.Ai.Tests;

public class AzureFoundryProviderTests
{
    [Fact]
    public void Deployments_take_the_catalogue_limits_by_name()
    {
        var azure = new AzureFoundryProvider { ResourceName = "res", Models = ["claude-opus-5", "my-deployment"] };

        Assert.Contains("gpt-6-sol", azure.SelectableModelIds);
        Assert.Equal([1_000_000, 100_000], azure.AvailableModels.Select(model => model.ContextWindow));
    }
}
