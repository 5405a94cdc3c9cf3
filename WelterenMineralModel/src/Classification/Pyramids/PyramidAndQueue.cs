/*
 * Pairs a pyramid with an UpdateQueue that writes into it, so that both are released by one
 * Dispose call. Each is wrapped in a TypedGenericDisposable whose cleanup action either flushes
 * the queue or disposes the pyramid. The queue is built on the same pyramid instance that Pyramid
 * exposes.
 */
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Disposable;
using System;

namespace WelterenMineralModel.Classification.Pyramids
{
    public sealed class PyramidAndQueue<TPyramidValueType> : IDisposable
    {
        private readonly TypedGenericDisposable<IPyramid<TPyramidValueType>> _pyramid;
        private readonly TypedGenericDisposable<UpdateQueue<TPyramidValueType>> _queue;

        public IPyramid<TPyramidValueType> Pyramid => _pyramid.Value;

        public UpdateQueue<TPyramidValueType> Queue => _queue.Value;

        public PyramidAndQueue(IPyramid<TPyramidValueType> pyramid)
        {
            // The pyramid is disposed only if its runtime type implements IDisposable; otherwise
            // its cleanup does nothing.
            _pyramid = new TypedGenericDisposable<IPyramid<TPyramidValueType>>(pyramid, () => TryDispose(pyramid));
            _queue = CreateQueue(_pyramid.Value);
        }

        private static void TryDispose(object potentialDisposable)
        {
            (potentialDisposable as IDisposable)?.Dispose();
        }

        private static TypedGenericDisposable<UpdateQueue<TPixel>> CreateQueue<TPixel>(IPyramid<TPixel> pyramid)
        {
            var queue = new UpdateQueue<TPixel>(pyramid);
            // Flush is the queue's dispose action, so queued updates are written to the pyramid
            // when the pair is disposed.
            return new TypedGenericDisposable<UpdateQueue<TPixel>>(queue, queue.Flush);
        }

        /// <summary>
        /// The queue is disposed before the pyramid: disposing the queue runs Flush, which writes
        /// the updates still queued into the pyramid while it is open.
        /// </summary>
        public void Dispose()
        {
            _queue?.Dispose();
            _pyramid?.Dispose();
        }
    }
}
