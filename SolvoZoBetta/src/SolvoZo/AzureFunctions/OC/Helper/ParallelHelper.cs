/*
 * Extension methods that run an async body over each item of a sequence through a TPL Dataflow
 * ActionBlock, with at most maxDegreeOfParallelism calls at once (unbounded by default).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace SolvoZo.AzureFunctions.OC.Helper
{
    public static class ParallelHelper
    {
        public static Task AsyncParallelForEach<T>(this IEnumerable<T> source, Func<T, Task> body,
            Int32 maxDegreeOfParallelism = DataflowBlockOptions.Unbounded)
        {
            var options = new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };

            var block = new ActionBlock<T>(body, options);

            foreach (var item in source)
                block.Post(item);

            // Complete stops new input so that Completion finishes once the queued items drain;
            // without it the returned task never ends.
            block.Complete();

            return block.Completion;
        }

        public static async Task AsyncParallelForEach<T>(this IAsyncEnumerable<T> source, Func<T, Task> body,
            Int32 maxDegreeOfParallelism = DataflowBlockOptions.Unbounded)
        {
            var options = new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };

            var block = new ActionBlock<T>(body, options);

            await foreach (var item in source)
                await block.SendAsync(item);

            block.Complete();

            await block.Completion;
        }
    }
}
