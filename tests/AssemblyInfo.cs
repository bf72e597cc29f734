// 程序的静态会话（SlApi.Token、slapi.txt）是全进程共用的，测试一个一个跑
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
