/*
 * Defines the message display lengths, statuses, rejection reasons, audit actions and review
 * outcomes, all with fixed numeric values. It also holds helpers that turn a display duration into
 * a TimeSpan and check a text's length.
 */
using System.Globalization;

namespace RemoteMessageBoard.Domain;

public enum DisplayDuration
{
    ThirtyMinutes = 0,
    OneHour = 1,
    TwoHours = 2,
    FourHours = 3,
    TwelveHours = 4
}

internal static class DisplayDurationExtensions
{
    /// <summary>
    /// Any value outside the five listed ones throws ArgumentOutOfRangeException.
    /// </summary>
    public static TimeSpan ToTimeSpan(this DisplayDuration duration) =>
        duration switch
        {
            DisplayDuration.ThirtyMinutes => TimeSpan.FromMinutes(30),
            DisplayDuration.OneHour => TimeSpan.FromHours(1),
            DisplayDuration.TwoHours => TimeSpan.FromHours(2),
            DisplayDuration.FourHours => TimeSpan.FromHours(4),
            DisplayDuration.TwelveHours => TimeSpan.FromHours(12),
            _ => throw new ArgumentOutOfRangeException(nameof(duration))
        };
}

public enum MessageStatus
{
    WaitingForReview = 0,
    Displaying = 1,
    Rejected = 2,
    Expired = 3,
    WithdrawnByParent = 4,
    WithdrawnByTeacher = 5
}

public enum MessageRejectionReason
{
    UnsuitableForPublicDisplay = 0,
    IncompleteInformation = 1,
    Duplicate = 2,
    Other = 3
}

public enum MessageAuditAction
{
    Approved = 0,
    Rejected = 1,
    WithdrawnByParent = 2,
    WithdrawnByTeacher = 3,
    DisplayDurationChanged = 4,
    Edited = 5,
    Resubmitted = 6
}

public enum MessageReviewOutcome
{
    Approved = 0,
    Rejected = 1
}

internal static class MessageText
{
    public static void Validate(string value, int maximumLength, string errorMessage, string parameterName)
    {
        // A null value throws before the length is checked.
        ArgumentNullException.ThrowIfNull(value, parameterName);
        // Length counts text elements, not UTF-16 characters, so an emoji or a combining sequence
        // counts once. Text exactly at the maximum passes.
        if (new StringInfo(value).LengthInTextElements > maximumLength)
            throw new ArgumentException(errorMessage, parameterName);
    }
}
