/*
 * Tests how configuration is read from config.plist and how the agent view model passes on
 * check-in settings. Both tests depend on files beside the test binaries and on global settings.
 * The plist test swaps in a file that has only the endpoint, then restores the original in a
 * finally block.
 */
using ValleTra.Configuration;
using ValleTra.Exceptions;
using ValleTra.ViewModels;

// The tests share the settings file and config.plist beside the program, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleTra.Tests;

public class SettingsTests
{
    [Fact]
    public void ConfigurationHelper_reads_both_values_and_refuses_a_plist_without_one()
    {
        var helper = new ConfigurationHelper();
        Assert.Equal("http://localhost:5080", helper.Endpoint);
        Assert.Equal("local-registration-key", helper.RegistrationKey);

        var path = Path.Combine(AppContext.BaseDirectory, "config.plist");
        var original = File.ReadAllText(path);
        try
        {
            // This plist leaves out the registration key, so the constructor is expected to throw.
            File.WriteAllText(path, "<plist><dict><key>agentEndpoint</key><string>http://localhost:5080</string></dict></plist>");
            Assert.Throws<AgentConfigurationException>(() => new ConfigurationHelper());
        }
        finally
        {
            File.WriteAllText(path, original);
        }
    }

    [Fact]
    public void AgentViewModel_relays_a_new_checkin_and_shows_it_with_its_result()
    {
        // Reset clears the last check-in, which the view model then shows as "Never" with an empty
        // result.
        Settings.Default.Reset();
        var viewModel = new AgentViewModel(new Agent.Agent());
        Assert.Equal("Never", viewModel.LastCheckin);
        Assert.Equal("", viewModel.LastCheckinResult);

        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var now = DateTime.Now;
        ObservableSettings.Instance.LastCheckinSuccess = false;
        ObservableSettings.Instance.LastCheckin = now;

        // Each setting raises its own name followed by LastCheckinResult. A false success is shown
        // as "Failed".
        Assert.Equal(["LastCheckinSuccess", "LastCheckinResult", "LastCheckin", "LastCheckinResult"], changed);
        Assert.Equal(now.ToString(), viewModel.LastCheckin);
        Assert.Equal("Failed", viewModel.LastCheckinResult);
    }
}
