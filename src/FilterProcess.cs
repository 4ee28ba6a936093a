/*
 * Runs a Node.js filter engine as a child process and exchanges one JSON object per line with it
 * over standard input and output. Each Call stamps its message with a fresh id, records a
 * completion source under that id in the shared pending table, writes the line under a lock and
 * awaits the reply. Receive runs on the output event thread and matches each reply back to its
 * caller by id. Process exit fails every waiting request and Dispose cancels them, so callers are
 * released either way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class FilterProcess : IDisposable
{
    private readonly Process process;
    private readonly StreamWriter input;
    /// <summary>
    /// Requests still waiting for a reply, keyed by the id written into the outgoing message; Call
    /// removes its own entry in every outcome.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending=new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
    /// <summary>
    /// Serializes writes so that lines from concurrent calls never interleave on the engine's
    /// input.
    /// </summary>
    private readonly SemaphoreSlim writeLock=new SemaphoreSlim(1);
    private int sequence; private volatile bool disposed;

    internal FilterProcess(string directory, string cache, bool test)
    {
        string node=FindNode(), bundle=Path.Combine(directory, "engine.bundle.mjs");
        process=new Process{StartInfo=new ProcessStartInfo{FileName=node,
            Arguments=Quote(bundle)+" "+Quote(directory)+" "+Quote(cache)+(test?" --test":""),
            WorkingDirectory=directory,UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,
            StandardOutputEncoding=Encoding.UTF8}, EnableRaisingEvents=true};
        process.OutputDataReceived+=Receive;
        // Standard error is read and discarded; draining it keeps the child from blocking on a
        // full pipe.
        process.ErrorDataReceived+=(sender,e)=>{};
        process.Exited+=(sender,e)=>{foreach(var request in pending)request.Value.TrySetException(new IOException("O motor de filtros terminou."));};
        process.Start();
        // The raw stream is wrapped in UTF-8 without a byte-order mark so the first line carries
        // no BOM, and AutoFlush sends each line at once.
        input=new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)){AutoFlush=true};
        process.BeginOutputReadLine();process.BeginErrorReadLine();
    }
    internal bool IsRunning => !disposed && !process.HasExited;

    internal static string FindNode()
    {
        var machineFolders=new[]{Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86};
        foreach(var folder in machineFolders){
            string candidate=Path.Combine(Environment.GetFolderPath(folder),"nodejs","node.exe");
            if(File.Exists(candidate))return candidate;
        }
        foreach(string root in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)){
            // Only absolute PATH entries are tried, after stripping surrounding quotes, so
            // relative entries never resolve against the current directory.
            if(!Path.IsPathRooted(root.Trim('"')))continue;
            string candidate=Path.Combine(root.Trim('"'),"node.exe");
            if(File.Exists(candidate))return candidate;
        }
        throw new FileNotFoundException("O bloqueador precisa de Node.js 20 ou posterior.");
    }
    internal static string Quote(string value){
        // Under Windows argument parsing a trailing backslash would escape the closing quote, so
        // it is doubled: C:\cache\ becomes "C:\cache\\".
        if(value.EndsWith(Path.DirectorySeparatorChar.ToString(),StringComparison.Ordinal))
        value+=Path.DirectorySeparatorChar;return "\""+value+"\"";
    }
    internal async System.Threading.Tasks.Task<Dictionary<string, object>> Call(Dictionary<string, object> message, int timeout=2500)
    {
        if(disposed||process.HasExited)throw new IOException("O motor de filtros está indisponível.");
        // Interlocked.Increment gives each concurrent call a distinct id.
        int id=Interlocked.Increment(ref sequence);message["id"]=id;
        // Continuations run asynchronously so that completing a reply in Receive does not run the
        // caller's code on the output thread.
        var response=new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending.TryAdd(id,response);
        // When the timeout fires the reply is cancelled, so a stalled wait for the write lock and
        // a missing reply both end in a cancellation exception after the given milliseconds.
        using(var timeoutSource=new CancellationTokenSource(timeout))
        using(timeoutSource.Token.Register(()=>response.TrySetCanceled()))
        {
            try{
                await writeLock.WaitAsync(timeoutSource.Token).ConfigureAwait(false);
                try{
                    if(disposed)throw new ObjectDisposedException("FilterProcess");
                    await input.WriteLineAsync(Serializer().Serialize(message)).ConfigureAwait(false);
                }finally{writeLock.Release();}
                Dictionary<string, object> result=await response.Task.ConfigureAwait(false);
                // A reply that carries an error key becomes an IOException with that value as its
                // message.
                if(result.TryGetValue("error", out object foundError)) throw new IOException(Convert.ToString(foundError));
                return result;
            }finally{TaskCompletionSource<Dictionary<string, object>> ignored;pending.TryRemove(id,out ignored);}
        }
    }
    internal static System.Web.Script.Serialization.JavaScriptSerializer Serializer()
    { return new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=4*1024*1024}; }

    private void Receive(object sender, DataReceivedEventArgs e)
    {
        if (e.Data == null) return;
        try{
            var item=Serializer().Deserialize<Dictionary<string,object>>(e.Data);
            object id;TaskCompletionSource<Dictionary<string,object>> request;
            // JavaScriptSerializer yields int for integral JSON numbers that fit, so only those
            // ids match; unknown ids and malformed lines are dropped.
            if(item.TryGetValue("id",out id)&&id is int&&pending.TryGetValue((int)id,out request))request.TrySetResult(item);
        }
        catch(ArgumentException){}catch(InvalidOperationException){}
    }
    public void Dispose()
    {
        if(disposed)return;disposed=true;
        foreach(var request in pending)request.Value.TrySetCanceled();
        try{if(!process.HasExited)process.Kill();}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}
        process.Dispose();
    }
}
