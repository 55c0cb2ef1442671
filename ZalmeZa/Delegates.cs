/// <summary>
/// Declares delegate types for pipeline change notifications and for callbacks or mappings of two
/// to five arguments; the result type parameter comes first, unlike Func.
/// </summary>
public delegate TResult Transformer<TResult, TArg1, TArg2>(TArg1 arg1, TArg2 arg2);

public delegate void ChangeHandler(IPipeline pipeline, PipelineEventArgs args);

public delegate void Callback5<T1, T2, T3, T4, T5>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5);

public delegate void Callback4<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);

public delegate TResult Mapper<TResult, T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
