// Stands in for any Jellyfin interface: each call goes to the member of the same name and parameter types on the object
// behind it (a plain class holding only what the plugin calls); any other member throws NotSupportedException.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Headend.Stubs;

public class Stand<T> : DispatchProxy
    where T : class
{
    private object _target = null!;

    public static T Over(object target)
    {
        var proxy = Create<T, Stand<T>>();
        ((Stand<T>)(object)proxy)._target = target;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var method = targetMethod!;
        var own = _target.GetType().GetMethod(method.Name, BindingFlags.Public | BindingFlags.Instance, method.GetParameters().Select(p => p.ParameterType).ToArray())
            ?? throw new NotSupportedException(typeof(T).Name + "." + method.Name);
        try
        {
            return own.Invoke(_target, args);
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }
}
