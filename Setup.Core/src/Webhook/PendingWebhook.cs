namespace Setup.Core.Webhook;

/// <summary>A registration webhook waiting for its next delivery attempt.</summary>
public sealed class PendingWebhook
{
    public InstanceRegistrationPayload Payload { get; set; } = new();

    public int Attempt { get; set; }

    public DateTimeOffset NextAt { get; set; }
}

/// <summary>Registered in SetupJsonContext; nothing in Setup reads or writes its fields yet.</summary>
public sealed class InstanceRegistrationPayload
{
}
