// Does the host's part: loads the plug-in through MEF, opens it and answers each trigger with an
// inspection result whose grade comes, in turn, from the command line.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Threading;
using EasyAoi.Halcon;
using EasyAoi.Halcon.Framework;
using EasyAoi.Halcon.Framework.Comm;

using var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "TorsaRo.dll"));
var comm = container.GetExportedValue<IComm>();
Console.WriteLine(((IElement)comm).DisplayName);

var product = 0;
comm.OnTrigger += (sender, index) =>
{
    comm.SendPhotoCompletionSignal();
    var grade = int.Parse(args[product % args.Length]);
    product++;
    var resetEvent = new[] { new AutoResetEvent(false) };
    CoreManager.Instance.RaiseFrontProcessFinished(new Cell { Quality = grade }, resetEvent, 0);
    resetEvent[0].WaitOne();
    Console.WriteLine($"product {product}: grade {grade}");
};

comm.Init();
comm.OpenComm();
Console.ReadLine();
comm.CloseComm();
