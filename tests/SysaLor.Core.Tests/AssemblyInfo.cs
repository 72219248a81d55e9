// config.xml y la carpeta Logs están junto al binario: las pruebas no corren en paralelo.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
