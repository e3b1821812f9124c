/*
 * Keeps one running instance per settings folder. TryAcquirePrimary takes a named mutex without
 * waiting, and the process that wins starts a background loop serving a named pipe. A later
 * process calls ForwardToPrimary to write one UTF-8 string to that pipe. Each connection is read
 * to its end and queued, and the main thread drains the queue with TryDequeue. Both names end in
 * the same hash of Application.persistentDataPath, so processes with different data folders never
 * meet. Dispose cancels the pending wait and releases the mutex.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Infrastructure.Win32
{
    /// <summary>
    /// 二重起動の検出（名前付きミューテックス）と、後から起動した側が渡す文字列の受け口（名前付きパイプ）。
    /// 名前は設定の置き場ごと（＝ユーザーごと）に分ける。
    /// </summary>
    public sealed class SingleInstanceIpc : IDisposable
    {
        readonly Mutex _mutex;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly ConcurrentQueue<string> _messages = new ConcurrentQueue<string>();

        SingleInstanceIpc(Mutex mutex)
        {
            _mutex = mutex;
            // The listener runs on the thread pool and starts before the caller even has the
            // object, which is why the message queue is a concurrent one.
            Task.Run(ListenAsync);
        }

        /// <summary>第一インスタンスならその受け口を返す。既に動いていれば null で secondary = true。</summary>
        public static SingleInstanceIpc TryAcquirePrimary(out bool secondary)
        {
            var m = new Mutex(false, "App.Mascot.Mutex." + Key());
            bool owned;
            // WaitOne(0) polls without blocking. An abandoned mutex means ownership has already
            // passed to this thread, so it counts as owned.
            try { owned = m.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }   // 前回が落ちたまま
            secondary = !owned;
            if (owned) return new SingleInstanceIpc(m);
            m.Dispose();
            return null;
        }

        /// <summary>第一インスタンスへ 1 件送る。"" は VRM なしの起動。</summary>
        public static void ForwardToPrimary(string message)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName(), PipeDirection.Out);
                // Waits at most 2000 ms for the primary's server. A timeout or a missing pipe
                // lands in the catch and is only logged.
                pipe.Connect(2000);
                var bytes = Encoding.UTF8.GetBytes(message ?? "");
                pipe.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[IPC] 第一インスタンスへ渡せなかった: " + e.Message);
            }
        }

        /// <summary>メインスレッドで受け取った文字列を 1 件ずつ取り出す。</summary>
        public bool TryDequeue(out string message) => _messages.TryDequeue(out message);

        async Task ListenAsync()
        {
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance is allowed, and a fresh one is made for each
                    // connection after the previous one is disposed, so clients are served one at
                    // a time.
                    using var pipe = new NamedPipeServerStream(PipeName(), PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    // The string ends when the client closes its end, so ReadToEndAsync returns
                    // the whole message. An empty string is queued as it is.
                    _messages.Enqueue(await reader.ReadToEndAsync());
                }
                catch (OperationCanceledException) { return; }
                catch (Exception e)
                {
                    Debug.LogWarning("[IPC] 受信に失敗: " + e.Message);
                    // Waits 500 ms before retrying so that a persistent error does not turn into a
                    // tight loop.
                    await Task.Delay(500);
                }
            }
        }

        static string PipeName() => "App.Mascot.Pipe." + Key();

        /// <summary>設定の置き場から作る短い名前（FNV-1a）。</summary>
        static string Key()
        {
            uint h = 2166136261;
            // 32-bit FNV-1a over the UTF-16 code of each char. The multiply wraps in uint because
            // C# is unchecked by default, and "x8" always yields 8 hex digits.
            foreach (char c in Application.persistentDataPath) h = (h ^ c) * 16777619;
            return h.ToString("x8");
        }

        public void Dispose()
        {
            _cts.Cancel();
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex, and that exception is swallowed so Dispose still frees the handle.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
            _mutex.Dispose();
        }
    }
}
