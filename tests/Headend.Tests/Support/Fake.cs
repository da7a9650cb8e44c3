/*
 * Builds a DispatchProxy implementing T in which each call is looked up by method name in a table
 * filled by Of. A matching answer receives the call's arguments. Any other call throws
 * NotSupportedException naming the interface and member.
 */
using System.Reflection;

namespace Headend.Tests.Support;

/// <summary>A test double of a Jellyfin interface: only the members a test gives answer, the rest throw.</summary>
public class Fake<T> : DispatchProxy
    where T : class
{
    /// <summary>
    /// Keyed by method name only, so overloads share one answer. Event and property accessors match
    /// by names such as add_NamedConfigurationUpdated.
    /// </summary>
    private readonly Dictionary<string, Func<object?[], object?>> _members = new(StringComparer.Ordinal);

    public static T Of(params (string Member, Func<object?[], object?> Answer)[] members)
    {
        var proxy = Create<T, Fake<T>>();
        var fake = (Fake<T>)(object)proxy;
        foreach (var (member, answer) in members)
        {
            // A repeated member name replaces the earlier answer.
            fake._members[member] = answer;
        }

        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod != null && _members.TryGetValue(targetMethod.Name, out var answer))
        {
            // A null argument array is passed on as an empty one.
            return answer(args ?? []);
        }

        throw new NotSupportedException(typeof(T).Name + "." + targetMethod?.Name);
    }
}
