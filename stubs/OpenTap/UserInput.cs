// Stands in for the host framework's API: UserInput and the interfaces that answer its requests.
using System.ComponentModel;

namespace OpenTap;

public interface IUserInputInterface
{
    void RequestUserInput(object dataObject, TimeSpan Timeout, bool modal);
}

public interface IUserInterface
{
    void NotifyChanged(object obj, string property);
}

/// <summary>Asks the current user-input interface (per session) to fill in an object.</summary>
public static class UserInput
{
    public static IUserInputInterface? GetInterface() => Session.Current.UserInput;
    public static void SetInterface(IUserInputInterface? inputInterface) => Session.Current.UserInput = inputInterface;

    public static void Request(object dataObject, TimeSpan timeout, bool modal = false)
    {
        var face = GetInterface() ?? throw new InvalidOperationException("No user input interface is set.");
        face.RequestUserInput(dataObject, timeout, modal);
    }

    public static void Request(object dataObject, bool modal = false) => Request(dataObject, TimeSpan.MaxValue, modal);

    public static void NotifyChanged(object obj, string property) => (GetInterface() as IUserInterface)?.NotifyChanged(obj, property);
}
