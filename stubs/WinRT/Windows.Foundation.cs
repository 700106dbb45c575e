// Windows の BLE API が使う非同期操作とイベントの型（Windows.Foundation）の代役。
using System.Runtime.CompilerServices;

namespace Windows.Foundation;

/// <summary>送り手と引数の型を持つイベント。</summary>
public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>結果を 1 つ返す非同期操作。</summary>
public interface IAsyncOperation<TResult> { }

internal sealed class TaskOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
{
    public Task<TResult> Task { get; } = task;
}

/// <summary>非同期操作を Task として待つための拡張。</summary>
public static class WindowsRuntimeSystemExtensions
{
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((TaskOperation<TResult>)source).Task;

    public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();

    internal static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source) => new TaskOperation<TResult>(source);
}
