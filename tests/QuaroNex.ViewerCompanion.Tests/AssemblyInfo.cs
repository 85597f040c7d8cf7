// Messages.Language is one setting for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
