// Stand-in for the blocking service that the client talks to on localhost:16478; the real one
// is not in this repo. It keeps the block list (saved with BlockInfo.SaveBlockInfo in its working
// folder) and the autostart setting, answers the registry messages from Mono's file-kept registry
// (MONO_REGISTRY_PATH), and takes commands on its standard input: "block <pid> <path>" asks the
// client about a program, "kill" tells the client to quit. It prints a line for each message, once
// it has answered it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Microsoft.Win32;
using Utilities;

namespace Service
{
    class Program
    {
        static object lockObject = new object();
        static StreamWriter client;
        static List<BlockInfo> blockList;
        static bool autostart;

        static void Main()
        {
            blockList = BlockInfo.LoadBlockInfo();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 16478);
            listener.Start();
            Console.WriteLine("listening on 16478 with {0} rules", blockList.Count);

            Thread commands = new Thread(ReadCommands);
            commands.IsBackground = true;
            commands.Start();

            while (true)
            {
                TcpClient tcpClient = listener.AcceptTcpClient();
                Thread serve = new Thread(Serve);
                serve.IsBackground = true;
                serve.Start(tcpClient);
            }
        }

        static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new char[] { ' ' }, 3);
                int pid;
                if (words[0] == "kill")
                    Send(new byte[] { 4 });
                else if (words[0] == "block" && words.Length == 3 && int.TryParse(words[1], out pid))
                    Send(Message(5, new BlockRequest(pid, BlockType.DRIVER, words[2])));
                else
                    Console.WriteLine("commands: block <pid> <path>, kill");
            }
        }

        static void Serve(object state)
        {
            NetworkStream stream = ((TcpClient)state).GetStream();
            StreamReader reader = new StreamReader(stream);
            lock (lockObject)
            {
                client = new StreamWriter(stream);
                client.AutoFlush = true;
            }

            string line;
            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    byte[] data = new byte[line.Length / 2];
                    for (int i = 0; i < data.Length; i++)
                        data[i] = Convert.ToByte(line.Substring(i * 2, 2), 16);
                    try
                    {
                        Handle(data);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("message {0} failed: {1}", data[0], e.Message);
                    }
                }
            }
            catch (IOException)
            {
            }
            Console.WriteLine("client gone");
        }

        static void Handle(byte[] data)
        {
            MemoryStream memStream = new MemoryStream(data, 1, data.Length - 1);
            BinaryFormatter serializer = new BinaryFormatter();

            switch (data[0])
            {
                case 0:
                case 1:
                    clientConnect connect = Unmarshal<clientConnect>(data);
                    if (data[0] == 0)
                        Console.WriteLine("client connected {0} ready {1}", connect.id, connect.ready);
                    else
                        Console.WriteLine("client disconnected {0}", connect.id);
                    break;
                case 2:
                    BlockResult result = Unmarshal<BlockResult>(data);
                    Console.WriteLine("block result {0} {1}", result.processId, result.block ? "block" : "allow");
                    break;
                case 3:
                    blockList = (List<BlockInfo>)serializer.Deserialize(memStream);
                    BlockInfo.SaveBlockInfo(blockList);
                    Console.WriteLine("block list {0} rules", blockList.Count);
                    break;
                case 4:
                    Send(Message(0, blockList, BitConverter.ToInt32(data, 1)));
                    break;
                case 5:
                    autostart = data[1] != 0;
                    Console.WriteLine("autostart {0}", autostart);
                    break;
                case 6:
                    Send(Message(1, autostart, BitConverter.ToInt32(data, 1)));
                    break;
                case 7:
                case 11:
                    RegistryKey hive = (string)serializer.Deserialize(memStream) == "ClassesRoot" ? Registry.ClassesRoot : Registry.LocalMachine;
                    string path = (string)serializer.Deserialize(memStream);
                    RegistryKey key = hive.OpenSubKey(path);
                    string name = (string)serializer.Deserialize(memStream);
                    int id = (int)serializer.Deserialize(memStream);
                    if (data[0] == 7)
                        Send(Message(2, (key == null ? null : key.GetValue(name)) ?? "", id));
                    else
                        Send(Message(2, key == null ? RegistryValueKind.Unknown : key.GetValueKind(name), id));
                    Console.WriteLine("read {0}\\{1}\\{2}", hive.Name, path, name);
                    break;
                case 8:
                    key = Registry.LocalMachine.OpenSubKey((string)serializer.Deserialize(memStream), true);
                    name = (string)serializer.Deserialize(memStream);
                    if ((bool)serializer.Deserialize(memStream))
                        key.DeleteSubKeyTree(name);
                    else
                        key.DeleteValue(name);
                    Console.WriteLine("deleted {0}\\{1}", key.Name, name);
                    break;
                case 9:
                    key = Registry.LocalMachine.CreateSubKey((string)serializer.Deserialize(memStream));
                    name = (string)serializer.Deserialize(memStream);
                    string value = (string)serializer.Deserialize(memStream);
                    key.SetValue(name, value);
                    Console.WriteLine("set {0}\\{1} = {2}", key.Name, name, value);
                    break;
                case 10:
                    path = (string)serializer.Deserialize(memStream);
                    key = Registry.LocalMachine.OpenSubKey(path);
                    bool subkeys = (bool)serializer.Deserialize(memStream);
                    id = (int)serializer.Deserialize(memStream);
                    Send(Message(3, key == null ? new string[0] : subkeys ? key.GetSubKeyNames() : key.GetValueNames(), id));
                    Console.WriteLine("enumerate {0} {1}", path, subkeys ? "subkeys" : "values");
                    break;
                case 12:
                    Console.WriteLine("desktop switch {0}", data[1] != 0);
                    break;
            }
        }

        static T Unmarshal<T>(byte[] data)
        {
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject() + 1, typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        static byte[] Message(byte type, params object[] objects)
        {
            MemoryStream memStream = new MemoryStream();
            memStream.WriteByte(type);
            foreach (object o in objects)
                new BinaryFormatter().Serialize(memStream, o);
            return memStream.ToArray();
        }

        static void Send(byte[] data)
        {
            lock (lockObject)
            {
                if (client == null)
                    return;
                try
                {
                    client.WriteLine(BitConverter.ToString(data).Replace("-", ""));
                }
                catch (IOException)
                {
                    client = null;
                }
            }
        }
    }
}
