using System;
using Xunit;

/// <summary>selftest.md §7: the update notification of a test run is asked for by the environment.</summary>
[Collection("Environment")]
public class SelfTestTests
{
    [Fact]
    public void UpdateNotificationIsRequestedOnlyByVariableSetToOne()
    {
        const string name = "HORIZONTE_NOTIFICAR_ATUALIZACAO";
        string before = Environment.GetEnvironmentVariable(name);
        try
        {
            Environment.SetEnvironmentVariable(name, "1");
            Assert.True(UpdateService.UpdateNotificationRequested);
            Environment.SetEnvironmentVariable(name, "0");
            Assert.False(UpdateService.UpdateNotificationRequested);
            Environment.SetEnvironmentVariable(name, null);
            Assert.False(UpdateService.UpdateNotificationRequested);
        }
        finally { Environment.SetEnvironmentVariable(name, before); }
    }
}

/// <summary>These tests change the process environment (PATH, variables): they run alone, after the others.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection { }
