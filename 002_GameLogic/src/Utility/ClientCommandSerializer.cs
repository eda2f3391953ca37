/*
 * Converts client commands to and from bit-packed byte arrays, reusing one writer, one reader and
 * one memory stream across calls. SerializeToBytes writes an 8-bit version byte and then a single
 * command. DeserializeFromBytes reads an 8-bit count and then that many commands. The static
 * Serialize moves a whole list with a 32-bit count in either direction.
 */
using GameLogic.ClientCommands;
using System.Collections.Generic;
using System.IO;

namespace GameLogic.Utility 
{
    public class ClientCommandSerializer
    {
        BitStreamWriter bitStreamWriter = new BitStreamWriter();
        BitStreamReader bitStreamReader = new BitStreamReader();
        MemoryStream memoryStream = new MemoryStream();

        public byte[] SerializeToBytes( ClientCommand command )
        {
            // Truncates the reused stream so bytes left by an earlier call can't trail the new
            // output.
            memoryStream.SetLength( 0 );
            bitStreamWriter.SetStream(memoryStream);

            // this is a protocol marker that will allow us to break servers by just changing it and refactoring inputs from new clients
            // allows us to 'bump' the client protocol and take advantage of the server backwards compatibility hook so players will upload the new client. 
            byte version = 1; 
            bitStreamWriter.SerializeByte(ref version, 8);
            command.Serialize( bitStreamWriter );
            byte[] commandBytes = bitStreamWriter.GetFullStream();
            
            return commandBytes;
        }

        public void DeserializeFromBytes( List<ClientCommand> commands , byte[] content )
        {
            bitStreamReader.SetContent( content , 0 );

            int commandCount = 0;
            bitStreamReader.SerializeInt(ref commandCount, 8);

            for(int i = 0; i < commandCount; i++ )
            {
                ClientCommand command = new ClientCommand { };
                command.Serialize( bitStreamReader );
                commands.Add( command );
            }
        }

        /// <summary>
        /// One method serves both directions: IsWriting picks the branch, and both branches use a
        /// 32-bit count so writer and reader stay aligned.
        /// </summary>
        public static void Serialize<T>(T bs, List<ClientCommand> commands) where T : IBitStream
        {
            if (bs.IsWriting())
            {
                int commandCount = commands.Count;
                bs.SerializeInt(ref commandCount, 32);

                for (int i = 0; i < commands.Count; i++)
                {
                    commands[i].Serialize(bs);
                }
            }
            else
            {
                int commandCount = 0;
                bs.SerializeInt(ref commandCount, 32);

                for (int i = 0; i < commandCount; i++)
                {
                    // Reading appends to the caller's list without clearing it, so any entries
                    // already there stay in front of the decoded ones.
                    ClientCommand command = new ClientCommand { };
                    command.Serialize(bs);
                    commands.Add(command);
                }
            }
        }
    }
}
