using System.Collections;
using BepInEx.Logging;

namespace GTFO.CrashTestDummies;

/// <summary>
/// Runs a coroutine, forwarding every yield (nested enumerators are wrapped the same way) and stopping
/// it with a logged error when it throws, instead of letting the exception escape.
/// </summary>
internal static class CoroutineSafety
{
    public static IEnumerator Run(IEnumerator routine, string label)
    {
        while (true)
        {
            object? current;
            try
            {
                // Only MoveNext and Current sit inside the try, because C# forbids yield return
                // inside a try that has a catch.
                if (!routine.MoveNext())
                {
                    yield break;
                }
                current = routine.Current;
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"CrashTestDummies: {label} threw and was stopped early: {exception}");
                yield break;
            }
            // Nested enumerators are wrapped too, so an exception deep inside is caught and logged
            // under the same label. Other yields, such as WaitForSeconds, pass through unchanged.
            yield return current as IEnumerator is { } nested ? Run(nested, label) : current;
        }
    }
}
