/*
 * Connects the tray client to a local service over TCP and swaps messages with it, each tagged by
 * a leading byte and sent as one line of hex text. Some calls only send: connect, disconnect,
 * block result and registry writes. Others are request/reply calls: they reserve a random id in a
 * synchronized Hashtable, send the id with the request, then poll that slot while the background
 * reader thread deserializes the service's reply and stores it under the same id. A per-kind Mutex
 * keeps one request of each kind in flight, and commMutex stops line writes and line reads from
 * interleaving on the shared stream. The reader thread also answers kill and block-request
 * messages by calling into Program.TrayIcon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Net.Sockets;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;
using Utilities;

namespace IxtaVio
{
    /// <summary>
    /// Owns one TCP connection to the service and every pending-request table. Constructing it
    /// connects at once and starts the reader thread, which runs until the process ends or a
    /// shutdown path returns.
    /// </summary>
    class Client
    {
        /// <summary>
        /// Cached link state. Every CheckConnected and CheckWrite call rewrites it, and so does
        /// ConnectToService. isConnected returns it without probing, so it can lag behind the
        /// socket's real state.
        /// </summary>
        private bool connected;
        /// <summary>
        /// When true, the reader thread shuts the tray application down the first time it finds
        /// connected false.
        /// </summary>
        private bool exitOnDisconnect;
        private TcpClient tcpClient;

        /// <summary>
        /// All three are null whenever tcpClient is null. The reader and the writer share this one
        /// NetworkStream, so line reads and writes both go through commMutex.
        /// </summary>
        private NetworkStream networkStream;
        private StreamWriter streamWriter;
        private StreamReader streamReader;

        /// <summary>
        /// Each request Mutex lets only one request of its kind wait for a reply at a time. ReadKey
        /// and ReadKeyValueKind share getReadKeyMutex because their replies land in the same table.
        /// </summary>
        private Mutex getBlockListMutex;
        private Mutex getAutostartMutex;
        private Mutex getReadKeyMutex;
        private Mutex getEnumKeyMutex;
        /// <summary>
        /// Guards streamWriter and streamReader, which are shared by the caller threads and the
        /// reader thread.
        /// </summary>
        private Mutex commMutex;

        /// <summary>
        /// Maps a request id to its reply. A null entry means the id is reserved and the reply has
        /// not arrived yet; the reader thread fills the entry, and the requester polls it and then
        /// removes it.
        /// </summary>
        private Hashtable blockListHashtable;

        private Hashtable autoStartHashtable;

        /// <summary>
        /// Holds replies for both ReadKey and ReadKeyValueKind, told apart only by their id.
        /// </summary>
        private Hashtable readKeyHashTable;
        private Hashtable enumKeyHashtable;

        /// <summary>
        /// Turns a hex string back into bytes, two characters per byte with the high nibble first.
        /// It reverses the encoding SendData uses, so the service's lines decode to the same bytes
        /// it sent.
        /// </summary>
        public byte[] convertStringToBinary(string data)
        {
            // A trailing odd character is ignored: a 5-character string gives 2 bytes.
            byte[] arrData = new byte[data.Length / 2];
            // Upper-casing lets lower-case a to f decode the same as A to F.
            char[] arrChar = data.ToUpper().ToCharArray();
            for (int i = 0; i < arrData.Length; i++)
            {
                char ch = arrChar[i * 2];
                if (ch >= 'A' && ch <= 'F')
                {
                    // Subtracting 'A' and adding 10 maps A..F to 10..15; for 'F' that is 70 - 65 +
                    // 10 = 15.
                    ch = (char)(ch - 0x41);
                    ch = (char)(ch + 10);
                }
                else
                {
                    // Digits map to 0..9 by subtracting '0', 0x30.
                    ch = (char)(ch - 0x30);
                }
                // High nibble times 16: for "1F", '1' gives 16 here, then the low nibble 'F' adds
                // 15 for a byte value of 31.
                arrData[i] = (byte)(ch * 16);
                ch = arrChar[(i * 2) + 1];
                if ((ch >= 'A') && (ch <= 'F'))
                {
                    ch = (char)(ch - 0x41);
                    ch = (char)(ch + 10);
                }
                else
                {
                    ch = (char)(ch - 0x30);
                }
                arrData[i] += (byte)ch;
            }
            return arrData;
        }

        /// <summary>
        /// A failed connection is not reported here. The object is still built and isConnected
        /// returns false.
        /// </summary>
        public Client() {

            ConnectToService();

            // Mutexes and tables are created before the reader thread starts, so that thread never
            // finds them null.
            getBlockListMutex = new Mutex();
            getAutostartMutex = new Mutex();
            getReadKeyMutex = new Mutex();
            getEnumKeyMutex = new Mutex();
            commMutex = new Mutex();
 
            // The Synchronized wrappers let the reader thread store replies while requester
            // threads add, poll and remove entries.
            blockListHashtable = Hashtable.Synchronized(new Hashtable());

            autoStartHashtable = Hashtable.Synchronized(new Hashtable());

            readKeyHashTable = Hashtable.Synchronized(new Hashtable());

            enumKeyHashtable = Hashtable.Synchronized(new Hashtable());

            // A background thread, so it does not keep the process alive when the foreground
            // threads end.
            Thread readThread = new Thread(new ThreadStart(this.readThread));
            readThread.IsBackground = true;
            readThread.Start();

        }

        /// <summary>
        /// Loops forever. ReadData returns a line only when data is waiting, so most passes get
        /// null and loop again. Each non-null line is hex-decoded and dispatched on its first byte.
        /// Every handler catches and logs its own errors, so a bad message is dropped and the loop
        /// goes on.
        /// </summary>
        public void readThread()
        {
            while (true)
            {

                // Checked before every read. The CheckConnected call inside ReadData refreshes
                // connected on each pass.
                if (exitOnDisconnect && !connected)
                {
                    // Takes commMutex and returns still holding it, so other threads cannot read
                    // or write the stream while shutdown runs.
                    commMutex.WaitOne();
                    Log.Info(LogType.FILE, "Client Going Down");
                    Trace.WriteLine("Client Going Down");
                    // Quit on disconnect
                    Program.TrayIcon.DoShutdown(null);
                    return;
                }

                // read from the stream
                string result = ReadData();
                // Null covers no data waiting, a lost connection and a failed read alike.
                if (result != null)
                {
                    //convert the data received into a byte array
                    byte[] data = convertStringToBinary(result);

                    //determine what the message is we've received
                    //based on the message data we'll call different
                    //deserialization methods to get the data accordingly

                    //the message headers are as follows:
                    //0 = block list message - the block list requested by the client
                    //1 = autostart message - path status changed
                    //2 = read key message - the client needs to know the value of a key
                    //3 = enum key message - the client needs to get the list of subkeys for a given key
                    //4 = kill message - client should end immediately
                    //5 = request for block result - goes from the service to the client

                    if (data[0] == 0)
                    {
                        //block list message
                        try {
                            // The payload starts after the header byte. The reply carries the list
                            // and then the request id, and they are read back in that order.
                            byte[] blockData = new byte[data.Length - 1];
                            Array.Copy(data, 1, blockData, 0, blockData.Length);

                            BinaryFormatter serializer = new BinaryFormatter();
                            // MessageBinder rejects any serialized type outside its list, and the
                            // resulting SerializationException lands in this handler's catch.
                            serializer.Binder = new MessageBinder();
                            MemoryStream memStream = new MemoryStream();

                            memStream.Write(blockData, 0, blockData.Length);
                            memStream.Seek(0, SeekOrigin.Begin);

                            List<BlockInfo> blockList = (List<BlockInfo>)serializer.Deserialize(memStream);
                            int hashid = (int)serializer.Deserialize(memStream);

                            // A non-null list in the reserved slot ends GetBlockList's polling
                            // loop.
                            blockListHashtable[hashid] = blockList;
                        } catch(Exception ex) {
                            Trace.WriteLine(ex.ToString());
                            Log.Info(LogType.FILE, ex.ToString());
                        }
                    }
                    
                    if (data[0] == 1)
                    {
                        //an autostart message so we now need to deserialize it to use it
                        try{
                            MemoryStream memStream = new MemoryStream();

                            // Writing from offset 1 skips the header byte without the extra copy
                            // the block-list case makes.
                            memStream.Write(data, 1, data.Length - 1);
                            memStream.Seek(0, SeekOrigin.Begin);

                            BinaryFormatter serializer = new BinaryFormatter();
                            serializer.Binder = new MessageBinder();
                            // A boxed false is still non-null, so GetAutostart stops waiting on
                            // either answer.
                            bool autobit = (bool)serializer.Deserialize(memStream);
                            int hashtableid = (int)serializer.Deserialize(memStream);
                            memStream.Close();

                            autoStartHashtable[hashtableid] = autobit;
                        }
                        catch(Exception ex) {
                            Trace.WriteLine(ex.ToString());
                            Log.Info(LogType.FILE, ex.ToString());
                        }
                    }


                    if (data[0] == 2)
                    {
                        try {
                            MemoryStream memStream = new MemoryStream();

                            memStream.Write(data, 1, data.Length - 1);
                            memStream.Seek(0, SeekOrigin.Begin);

                            BinaryFormatter serializer = new BinaryFormatter();
                            serializer.Binder = new MessageBinder();
                            // Read as object because the stored value's type depends on the
                            // registry value; replies to ReadKeyValueKind arrive here too.
                            object keyValue = serializer.Deserialize(memStream);
                            int hashid = (int)serializer.Deserialize(memStream);

                            readKeyHashTable[hashid] = keyValue;
                        }
                        catch (Exception ex) {
                            Trace.WriteLine(ex.ToString());
                            Log.Info(LogType.FILE, ex.ToString());
                        }
                    }

                    if (data[0] == 3)
                    {
                        try {
                            MemoryStream memStream = new MemoryStream();

                            memStream.Write(data, 1, data.Length - 1);
                            memStream.Seek(0, SeekOrigin.Begin);

                            BinaryFormatter serializer = new BinaryFormatter();
                            serializer.Binder = new MessageBinder();
                            // An empty array here and no reply at all look the same to EnumKeys,
                            // which turns both into null.
                            string[] keyNames = (string[])serializer.Deserialize(memStream);
                            int hashid = (int)serializer.Deserialize(memStream);
                            enumKeyHashtable[hashid] = keyNames;
                        }
                        catch (Exception ex) {
                            Trace.WriteLine(ex.ToString());
                            Log.Info(LogType.FILE, ex.ToString());
                        }
                    }

                    //its a kill signal for the client
                    if (data[0] == 4)
                    {
                        try {
                            Trace.WriteLine("Killing the Client");
                            // The kill path calls StartShutdown, while the disconnect path calls
                            // DoShutdown(null) directly.
                            Program.TrayIcon.StartShutdown();
                            
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.ToString());
                            Log.Info(LogType.FILE, ex.ToString());
                        }
                    }

                    //received a block request
                    if (data[0] == 5)
                    {
                        try
                        {
			    Log.Info(LogType.FILE, "Received a block request");
                            MemoryStream memStream = new MemoryStream();

                            memStream.Write(data, 1, data.Length - 1);
                            memStream.Seek(0, SeekOrigin.Begin);

                            BinaryFormatter serializer = new BinaryFormatter();
                            serializer.Binder = new MessageBinder();
                            // The block request carries no reply id; its answer goes back later
                            // through SendBlockResult.
                            BlockRequest blockRequest = (BlockRequest)serializer.Deserialize(memStream);
                            memStream.Close();

			    Log.Info(LogType.FILE, string.Format("BlockRequest Name is {0}", blockRequest.imageName));
                            // UACThread runs on its own background thread, so the read loop is not
                            // held up while it handles the request and can take further messages
                            // meanwhile.
                            Thread t = new Thread(Program.TrayIcon.UACThread);
                            t.IsBackground = true;
                            t.Start(blockRequest);
			    Log.Info(LogType.FILE, "Started UACThread");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.ToString());
                            Log.Info(LogType.FILE, ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Connects to port 16478 on localhost. On success it creates the stream, reader and
        /// writer. On a SocketException it nulls all four fields. It returns the connected flag
        /// that CheckConnected set.
        /// </summary>
        private bool ConnectToService()
        {
            connected = false;
            try {
                tcpClient = new TcpClient("localhost", 16478);
                // A socket that accepts and then closes at once fails this check and is closed
                // here.
                if (!CheckConnected()) {
                    tcpClient.Close();
                    tcpClient = null;
                    return false;
                }
                networkStream = tcpClient.GetStream();
                streamReader = new StreamReader(networkStream);
                streamWriter = new StreamWriter(networkStream);
                // AutoFlush pushes each WriteLine to the socket at once, because the other side
                // reads one line per message.
                streamWriter.AutoFlush = true;
            }
            catch (SocketException) {
                Trace.WriteLine("Failed to connect to the service");
                tcpClient = null;
                networkStream = null;
                streamWriter = null;
                streamReader = null;
            }

            return connected;
        }
	
        /// <summary>
        /// Poll for read returns true when data is waiting or when the peer has closed. With
        /// Available at 0 only the close remains, so that combination means disconnected. Poll
        /// waits up to 10000 microseconds, which is 10 ms.
        /// </summary>
        bool CheckConnected() {
            if (tcpClient == null) {
                connected = false;
            }
            else if (!(tcpClient.Client.Poll(10000, SelectMode.SelectRead) && tcpClient.Client.Available == 0)) {
                connected = true;
            }
            else {
                connected = false;
            }
            return connected;
        }

	/// <summary>
	/// A socket that becomes writable within 10 ms counts as connected. This also overwrites the
	/// connected flag that the reader thread checks.
	/// </summary>
	bool CheckWrite() {
            if (tcpClient == null) {
                connected = false;
            }
            else if ( tcpClient.Client.Poll(10000, SelectMode.SelectWrite) ) {
                connected = true;
            }
            else {
                connected = false;
            }
            return connected;
        }

        /// <summary>
        /// Encodes the bytes as hex text: BitConverter.ToString gives "04-2A", and removing the
        /// dashes gives "042A", sent as one line per message. Returns false if the socket is not
        /// writable or the write throws.
        /// </summary>
        private bool SendData(byte[] data)
        {
            bool result = false;
            // Dont send data if its not writable
            if (!CheckWrite())
                return result;
            try
            {
                // Serializes writes from caller threads against each other and against the reader
                // thread's reads.
                commMutex.WaitOne();
                string dataout = BitConverter.ToString(data).Replace("-", "");
                streamWriter.WriteLine(dataout);
                result = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                result = false;
            }
            finally
            {
                commMutex.ReleaseMutex();
            }
            return result;
        }

	/// <summary>
	/// Returns one line, or null when disconnected, when nothing is waiting, or when the read
	/// throws. Checking DataAvailable first keeps ReadLine from sitting on an idle socket while
	/// commMutex is held.
	/// </summary>
	public String ReadData() {
	    if (!CheckConnected()) {
		return null;
	    }
	    if (networkStream.DataAvailable) {
		String result = null;
                try {
                    commMutex.WaitOne();
			result = streamReader.ReadLine();
                }
		catch (Exception e) {
		    Trace.WriteLine(e.ToString());
	        }
                finally {
                    commMutex.ReleaseMutex();
                }
		return result;
	    }
	    return null;
	}
		
        /// <summary>
        /// Closes then nulls the reader, writer, stream and socket. With tcpClient null, later
        /// CheckConnected and CheckWrite calls report false, so sends return false and reads return
        /// null.
        /// </summary>
        public void Disconnect() {
            if (tcpClient == null) return;
            try {
		streamReader.Close();
		streamWriter.Close();
		networkStream.Close();
		tcpClient.Close();
		streamReader = null;
                streamWriter = null;
                networkStream = null;
                tcpClient = null;
	    }
	    catch (Exception e) {
		Trace.WriteLine(e.ToString());
	    }

        }

        /// <summary>
        /// Sends header 0 followed by the raw bytes of a clientConnect struct in Marshal's layout.
        /// The struct goes through unmanaged memory because StructureToPtr writes only to a
        /// pointer, and Marshal.Copy then brings the bytes into the managed array.
        /// </summary>
        public void ClientConnected(int processid, bool ready)
        {
            try
            {
                clientConnect client = new clientConnect();
                byte[] data = new byte[1 + Marshal.SizeOf(client)];

                data[0] = 0;
                client.id = processid;
                client.ready = ready;

                IntPtr ptr_client = Marshal.AllocHGlobal(Marshal.SizeOf(client));
                Marshal.StructureToPtr(client, ptr_client, true);

                Marshal.Copy(ptr_client, data, 1, Marshal.SizeOf(client));
                // Freed right after the copy, since the managed array now holds the bytes.
                Marshal.FreeHGlobal(ptr_client);

                SendData(data);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString());
            }
        }

	/// <summary>
	/// BitConverter.GetBytes(bool) yields one byte, so the message is two bytes: true gives [12, 1]
	/// and false gives [12, 0].
	/// </summary>
	public void SwitchDesktop(bool isnew)
	{
            try {
                byte[] data = new byte[2];
                Array.Copy(BitConverter.GetBytes(isnew), 0, data, 1, 1);
                data[0] = 12;
                SendData(data);
            }
            catch (Exception ex) {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString());
            }
	}

	/// <summary>
	/// Uses the same layout as ClientConnected under header 1; ready is not set.
	/// </summary>
	public void ClientDisconnected(int processid)
	{
	    try
	    {
	        clientConnect client = new clientConnect();
		byte[] data = new byte[1 + Marshal.SizeOf(client)];
		
		data[0] = 1;
		client.id = processid;
		
		IntPtr ptr_client = Marshal.AllocHGlobal(Marshal.SizeOf(client));
		Marshal.StructureToPtr(client, ptr_client, true);

		Marshal.Copy(ptr_client, data, 1, Marshal.SizeOf(client));
		Marshal.FreeHGlobal(ptr_client);

		SendData(data);

	    }
	    catch(Exception ex)
	    {
		Trace.WriteLine(ex.ToString());
		Log.Info(LogType.FILE, ex.ToString());
	    }
	}

        /// <summary>
        /// Send a block result out of the client to the service
        /// </summary>
        /// <param name="blockResult">The result telling the service
        /// whether to unblock or block the process</param>
        public void SendBlockResult(BlockResult blockResult)
        {
            // Sends header 2 and then the marshaled BlockResult. No reply is awaited, and the log
            // line is written whether or not SendData succeeded.
            try
            {
                byte[] data = new byte[1 + Marshal.SizeOf(blockResult)];

                data[0] = 2;

                IntPtr ptr_block = Marshal.AllocHGlobal(Marshal.SizeOf(blockResult));
                Marshal.StructureToPtr(blockResult, ptr_block, true);

                Marshal.Copy(ptr_block, data, 1, Marshal.SizeOf(blockResult));
                Marshal.FreeHGlobal(ptr_block);

                SendData(data);

                Log.Info(LogType.FILE, string.Format("Block Result Sent {0}", blockResult.processId));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                Log.Info(LogType.FILE, e.ToString()); 
            }
        }

        /// <summary>
        /// Send the block list to the service
        /// </summary>
        /// <param name="blockInfoList">The list that needs 
        /// to get sent</param>
        public void SetBlockList(List<BlockInfo> blockInfoList)
        {
            try
            {
                // Holding getBlockListMutex keeps a set from interleaving with a GetBlockList that
                // is waiting for its reply.
                getBlockListMutex.WaitOne();

                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream memStream = new MemoryStream();

                // No request id is added, so there is no reply to match.
                serializer.Serialize(memStream, blockInfoList);

                byte[] data = memStream.GetBuffer();
                byte[] message = new byte[data.Length + 1];

                Array.Copy(data, 0, message, 1, data.Length);

                message[0] = 3;

                memStream.Close();
                SendData(message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
            finally
            {
                getBlockListMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Get the block/allow list from the service
        /// </summary>
        /// <returns>The block list from the service</returns>
        public List<BlockInfo> GetBlockList()
        {
            // Returns null when no reply arrives within about 10 seconds or when an error is
            // caught.
            List<BlockInfo> result = null;

            try
            {
                getBlockListMutex.WaitOne();

                // Draws a random id not yet in the table. Storing null under it reserves the id,
                // so concurrent callers cannot pick the same one.
                Random rand = new Random();
                int hashtableid;
                do
                {
                    hashtableid = rand.Next();
                } while (blockListHashtable.ContainsKey(hashtableid));

                blockListHashtable[hashtableid] = null;

                byte[] data = new byte[5];

                data[0] = 4;

                // The id goes out as four raw bytes in this machine's byte order, while the reply
                // carries it back in BinaryFormatter form.
                byte[] hashlist = BitConverter.GetBytes(hashtableid);
                Array.Copy(hashlist, 0, data, 1, 4);

                SendData(data);

                // Up to 1000 waits of 10 ms, about 10 seconds, before giving up. The loop breaks
                // as soon as the reader thread fills the slot.
                for (int i = 0; i < 1000; i++)
                {
                    if (blockListHashtable[hashtableid] != null)
                        break;
                    Thread.Sleep(10);
                }



                result = (List<BlockInfo>)blockListHashtable[hashtableid];
                // Removing the entry frees the id whether or not a reply came.
                blockListHashtable.Remove(hashtableid);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
            finally
            {
                getBlockListMutex.ReleaseMutex();
            }
            if (result == null)
                Log.Info(LogType.FILE, "The returned block list was null!");

            return result;
        }

        /// <summary>
        /// Set the autostart bool
        /// </summary>
        /// <param name="value">The bool value indicating if we're
        /// running the app on startup of not</param> 
        public void SetAutostart(bool value)
        {
            try
            {
                getAutostartMutex.WaitOne();

                // Marshal.SizeOf of a bool is 4, but GetBytes gives one byte, so true is sent as
                // [5, 1, 0, 0, 0].
                byte[] data = new byte[1 + Marshal.SizeOf(value)];

                data[0] = 5;

                byte[] boolvalue = BitConverter.GetBytes(value);
                Array.Copy(boolvalue, 0, data, 1, boolvalue.Length);

                SendData(data);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
            finally
            {
                getAutostartMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Get the autostart boolean
        /// </summary>
        /// <returns>a boolean indicating if we're starting up
        /// with windows</returns>
        public bool GetAutostart()
        {
            // A timeout and a caught error both yield false, so the caller cannot tell them apart
            // from a real false.
            bool result = false;

            try
            {
                getAutostartMutex.WaitOne();

                int hashtableid;
                Random rand = new Random();
                do
                {
                    hashtableid = rand.Next();
                } while (autoStartHashtable.ContainsKey(hashtableid));

                autoStartHashtable[hashtableid] = null;

                byte[] data = new byte[5];

                byte[] hashlist = BitConverter.GetBytes(hashtableid);
                Array.Copy(hashlist, 0, data, 1, 4);

                data[0] = 6;

                SendData(data);

                for (int i = 0; i < 1000; i++)
                {
                    if (autoStartHashtable[hashtableid] != null)
                        break;
                    Thread.Sleep(10);
                }

                // A missing reply is replaced with false so the unboxing cast below does not fail
                // on null.
                if (autoStartHashtable[hashtableid] == null)
                    autoStartHashtable[hashtableid] = false;

                Trace.WriteLine(string.Format("Got the autostart result {0}", autoStartHashtable[hashtableid]));

                result = (bool)autoStartHashtable[hashtableid];
                autoStartHashtable.Remove(hashtableid);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
            finally
            {
                getAutostartMutex.ReleaseMutex();
            }

            return result;
        }

        /// <summary>
        /// Read an value of a registry key
        /// </summary>
        /// <param name="hive">The hive to read from</param>
        /// <param name="key">The key to grab the value out of</param>
        /// <param name="valueName">The name of the value to read</param>
        /// <returns>The data of the key value, null if key doesn't exist</returns>
        public object ReadKey(string hive, string key, string valueName)
        {
            // Sends hive, key, valueName and the id as four serialized objects under header 7,
            // then waits for the reply the same way GetBlockList does.
            object result = null;

            try
            {
                getReadKeyMutex.WaitOne();

                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream memStream = new MemoryStream();

                int hashtableid;
                Random rand = new Random();
                do
                {
                    hashtableid = rand.Next();
                } while (readKeyHashTable.ContainsKey(hashtableid));

                readKeyHashTable[hashtableid] = null;

                serializer.Serialize(memStream, hive);
                serializer.Serialize(memStream, key);
                serializer.Serialize(memStream, valueName);
                serializer.Serialize(memStream, hashtableid);

                byte[] data = memStream.GetBuffer();
                memStream.Close();

                byte[] message = new byte[1 + data.Length];

                message[0] = 7;

                Array.Copy(data, 0, message, 1, data.Length);

                SendData(message);

                for (int i = 0; i < 1000; i++)
                {
                    if (readKeyHashTable[hashtableid] != null)
                        break;
                    Thread.Sleep(10);
                }

                // An empty-string reply becomes null, so an empty value and a missing value both
                // return null.
                if (readKeyHashTable[hashtableid] != null && readKeyHashTable[hashtableid].Equals(string.Empty))
                    readKeyHashTable[hashtableid] = null;


                result = readKeyHashTable[hashtableid];
                readKeyHashTable.Remove(hashtableid);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
            finally
            {
                getReadKeyMutex.ReleaseMutex();
            }

            return result;
        }

        /// <summary>
        /// Get registry key value kind
        /// </summary>
        /// <param name="hive">The hive to read from</param>
        /// <param name="key">The key to grab the value out of</param>
        /// <param name="valueName">The name of the value to read</param>
        /// <returns>The kind of the key value, Unknown if no answer was received</returns>
        public RegistryValueKind ReadKeyValueKind(string hive, string key, string valueName)
        {
            // Sends the same request as ReadKey under header 11. The reply comes back as a
            // read-key message, so it shares ReadKey's table and mutex.
            RegistryValueKind result = RegistryValueKind.Unknown;

            try
            {
                getReadKeyMutex.WaitOne();

                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream memStream = new MemoryStream();

                int hashtableid;
                Random rand = new Random();
                do
                {
                    hashtableid = rand.Next();
                } while (readKeyHashTable.ContainsKey(hashtableid));

                readKeyHashTable[hashtableid] = null;

                serializer.Serialize(memStream, hive);
                serializer.Serialize(memStream, key);
                serializer.Serialize(memStream, valueName);
                serializer.Serialize(memStream, hashtableid);

                byte[] data = memStream.GetBuffer();
                memStream.Close();

                byte[] message = new byte[1 + data.Length];

                message[0] = 11;

                Array.Copy(data, 0, message, 1, data.Length);

                SendData(message);

                for (int i = 0; i < 1000; i++)
                {
                    if (readKeyHashTable[hashtableid] != null)
                        break;
                    Thread.Sleep(10);
                }

                // Unknown on timeout; otherwise the stored reply is cast to RegistryValueKind.
                if (readKeyHashTable[hashtableid] == null)
                    result = RegistryValueKind.Unknown;
                else
                    result = (RegistryValueKind)readKeyHashTable[hashtableid];
                readKeyHashTable.Remove(hashtableid);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
            finally
            {
                getReadKeyMutex.ReleaseMutex();
            }

            return result;
        }

        /// <summary>
        /// Delete a key from the registry
        /// </summary>
        /// <param name="key">The key to delete</param>
        /// <param name="value">The value of the key to delete</param>
        /// <param name="subkey">Whether or not we're deleting a subkey
        /// or just a value in a key</param>
        public void DeleteKey(string key, string value, bool subkey)
        {
            // Sent under header 8 with no id and no request mutex, so only commMutex orders it
            // against other sends, and nothing reports whether the service applied it.
            try
            {
                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream memStream = new MemoryStream();

                serializer.Serialize(memStream, key);
                serializer.Serialize(memStream, value);
                serializer.Serialize(memStream, subkey);

                byte[] data = memStream.GetBuffer();

                byte[] message = new byte[1 + data.Length];

                message[0] = 8;

                Array.Copy(data, 0, message, 1, data.Length);

                SendData(message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
        }

        /// <summary>
        /// Set the value of a registry key
        /// </summary>
        /// <param name="key">The key to set a value for</param>
        /// <param name="name">The name of the value to set it for</param>
        /// <param name="value">The value to set the key's value to</param>
        public void SetKeyValue(string key, string name, string value)
        {
            // Sent under header 9 without an id or a reply. The value always travels as a string.
            try
            {
                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream memStream = new MemoryStream();

                serializer.Serialize(memStream, key);
                serializer.Serialize(memStream, name);
                serializer.Serialize(memStream, value);

                byte[] data = memStream.GetBuffer();

                byte[] message = new byte[1 + data.Length];

                message[0] = 9;

                Array.Copy(data, 0, message, 1, data.Length);

                SendData(message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
        }

        /// <summary>
        /// Enumerate the sub keys of a given key
        /// </summary>
        /// <param name="key">The key to enumerate the subkeys of</param>
        /// <param name="subkeys">Whether to enumerate the subkeys or the values</param>
        /// <returns>An array of subkey/value names or null if the key doesn't exist</returns>
        public string[] EnumKeys(string key, bool subkeys)
        {
            // Sends key, the subkeys flag and the id under header 10, then polls for up to about
            // 10 seconds.
            string[] result = null;

            try
            {
                getEnumKeyMutex.WaitOne();
                int hashtableid;
                Random rand = new Random();
                do
                {
                    hashtableid = rand.Next();
                } while (enumKeyHashtable.ContainsKey(hashtableid));

                enumKeyHashtable[hashtableid] = null;

                BinaryFormatter serializer = new BinaryFormatter();
                MemoryStream memStream = new MemoryStream();

                serializer.Serialize(memStream, key);
                serializer.Serialize(memStream, subkeys);
                serializer.Serialize(memStream, hashtableid);

                byte[] data = memStream.GetBuffer();
                memStream.Close();

                byte[] message = new byte[1 + data.Length];

                message[0] = 10;

                Array.Copy(data, 0, message, 1, data.Length);

                SendData(message);

                for (int i = 0; i < 1000; i++)
                {
                    if (enumKeyHashtable[hashtableid] != null)
                        break;
                    Thread.Sleep(10);
                }

                // A missing reply becomes an empty array, and the check below turns both that and
                // a real empty list into null.
                if (enumKeyHashtable[hashtableid] == null)
                    enumKeyHashtable[hashtableid] = new string[0];


                result = (string[])enumKeyHashtable[hashtableid];
                enumKeyHashtable.Remove(hashtableid);

                if (result.Length == 0)
                    result = null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                Log.Info(LogType.FILE, ex.ToString()); 
            }
            finally
            {
                getEnumKeyMutex.ReleaseMutex();
            }

            return result;

        }

        /// <summary>
        /// Check if the client is connected
        /// </summary>
        /// <returns>true if we're connected to the 
        /// service or false if not</returns>
        public bool isConnected()
        {
            // Returns the last recorded state without probing the socket.
            return connected;
        }

        public void ExitOnDisconnect(bool state) {
            // Takes effect on the reader thread's next pass through its loop.
            exitOnDisconnect = state;
        }

        // Only the types of the service's messages may be read from the connection.
        private sealed class MessageBinder : SerializationBinder
        {
            /// <summary>
            /// Only these types may appear in a reply. BlockInfo[] is listed next to
            /// List&lt;BlockInfo&gt; because the list's serialized form holds its items in an
            /// array.
            /// </summary>
            private static readonly Type[] allowedTypes = { typeof(List<BlockInfo>), typeof(BlockInfo), typeof(BlockInfo[]), typeof(BlockStatus), typeof(BlockRequest), typeof(BlockType), typeof(int), typeof(long), typeof(bool), typeof(RegistryValueKind) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType with false returns null instead of throwing on an unknown name, so
                // unknown types and unlisted types reach the same exception.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || Array.IndexOf(allowedTypes, type) < 0)
                    throw new SerializationException("Unexpected type in a message: " + typeName);
                return type;
            }
        }

    }
}
