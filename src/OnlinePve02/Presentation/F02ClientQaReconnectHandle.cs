using System;
using System.Threading;
using System.Threading.Tasks;
using IxlaLix.Tactics.OnlinePve02.Client;

namespace IxlaLix.Tactics.OnlinePve02.Presentation;

internal sealed partial class F02ClientQaReconnectHandle:IDisposable
{
    private readonly F02ClientAuthenticatedHandler handler;
    private readonly CancellationTokenRegistration revocation;
    private bool disposed;
    private readonly int ownerThread=Thread.CurrentThread.ManagedThreadId;
    private readonly TaskCompletionSource<Task>retirement=new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    internal F02ClientQaReconnectHandle(
        F02ClientQaBattleShell shell,
        F02ClientAuthenticatedHandler handler,
        CancellationToken lifetime,
        SynchronizationContext context)
    {
        Shell=shell;
        this.handler=handler;
        // Completes only when the inner task set into retirement finishes, not when retirement is
        // set.
        DrainCompletion=retirement.Task.Unwrap();
        revocation=lifetime.Register(()=>
        {
            // The finally still posts Dispose if handler.Dispose throws; posting runs Dispose on
            // the given context, not the cancelling thread.
            try{handler.Dispose();}
            finally{context.Post(_=>Dispose(),null);}
        });
    }
    internal F02ClientQaBattleShell Shell{get;}
    internal Task DrainCompletion{get;}
    /// <summary>
    /// Idempotent, on the owner thread only. Ends the revocation and closes the shell, whose
    /// controller owns the transport and through it the handler. DrainCompletion then follows
    /// both the shell's drain and the handler's.
    /// </summary>
    public void Dispose()
    {
        if(Thread.CurrentThread.ManagedThreadId!=ownerThread)
            throw new InvalidOperationException("Dispose the QA reconnect handle on its owner thread.");
        if(disposed)return;
        disposed=true;
        try{revocation.Dispose();Shell.Dispose();}
        finally{retirement.TrySetResult(Task.WhenAll(Shell.DrainCompletion,handler.DrainCompletion));}
    }
}
