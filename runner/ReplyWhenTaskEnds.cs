// Mono's WCF server cannot reply to an operation that returns Task (it tries to serialize the Task):
// this operation behavior waits for the task and replies with no value.
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;

namespace RobotStudio.FleetManagement.JobRunner
{
    /// <summary>
    /// The runner's Main adds this behavior only to the Run operation, and only under Mono.
    /// </summary>
    class ReplyWhenTaskEnds : IOperationBehavior, IOperationInvoker
    {
        IOperationInvoker _invoker;

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // Keeps the invoker WCF built for the operation and takes its place, so every call of
            // the operation comes through Invoke below.
            _invoker = dispatchOperation.Invoker;
            dispatchOperation.Invoker = this;
        }

        /// <summary>
        /// Blocks until the operation's task ends, rethrowing any exception it holds unwrapped, and
        /// replies with null instead of the task.
        /// </summary>
        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            ((Task)_invoker.Invoke(instance, inputs, out outputs)).GetAwaiter().GetResult();
            return null;
        }

        public object[] AllocateInputs() => _invoker.AllocateInputs();
        /// <summary>
        /// Returns true so the dispatcher calls Invoke and never the Begin/End pair, both of which
        /// throw.
        /// </summary>
        public bool IsSynchronous => true;
        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => throw new NotSupportedException();
        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => throw new NotSupportedException();
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }
        public void Validate(OperationDescription operationDescription) { }
    }
}
