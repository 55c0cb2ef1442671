/// <summary>
/// What a subscriber asks to be told of.
/// </summary>
public class SubscriptionRequest
{
}
