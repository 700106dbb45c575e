// 共有の静的状態（PresentationClock.Shared・PointerOverlayManager 等）を触るので、テストは 1 つずつ流す。
[assembly: CollectionBehavior(DisableTestParallelization = true)]
