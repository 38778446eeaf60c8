// Stand-in for TaskEx of the Microsoft.Bcl.Async package, which the NuGet registry here does not
// serve: it hands on to Task.Delay.
namespace System.Threading.Tasks
{
    internal static class TaskEx
    {
        public static Task Delay(int millisecondsDelay, CancellationToken cancellationToken)
        {
            return Task.Delay(millisecondsDelay, cancellationToken);
        }
    }
}
