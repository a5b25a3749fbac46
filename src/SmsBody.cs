/*
 * Parses a hex-string PDU-mode SMS into sender, arrival time and text, and stores them with
 * BinaryWriter/BinaryReader. Decode walks the string with a character offset. reverseString undoes
 * swapped semi-octets, GetPhone and GetTimeArrive format fields, and DecodeBody unpacks 7-bit
 * text. Malformed input makes Decode return null.
 */
using System;
using System.IO;

namespace MideNex
{
    public sealed class SmsBody
    {
        public String Phone;
        public String TimeOfArrived;
        public string Message;

        /// <summary>
        /// Field order must match Deserialize. BinaryWriter rejects a null string, which is why the
        /// constructor sets every field to "".
        /// </summary>
        public static void Serialize(BinaryWriter file, SmsBody data)
        {
            file.Write(data.Message);
            file.Write(data.Phone);
            file.Write(data.TimeOfArrived);
        }

        public static SmsBody Deserialize(BinaryReader file)
        {
            SmsBody packet =new SmsBody();

            packet.Message = file.ReadString();
            packet.Phone = file.ReadString();
            packet.TimeOfArrived = file.ReadString();

            return packet;
        }

        public SmsBody()
        {
            Phone = "";
            TimeOfArrived = "";
            Message = "";
        }

        /// <summary>
        /// Swaps each character pair: "3140" becomes "1304". An odd length throws, which Decode
        /// catches.
        /// </summary>
        private static String reverseString(String text)
        {
            String result = "";
            for(int i = 0; i < text.Length; i += 2)
            {
                result += text[i +1];
                result += text[i];
            }

            return result;
        }

        private static String GetPhone(string text)
        {
            // Drops the trailing F padding used for an odd digit count.
            text = '+' + text.TrimEnd('F');
            return text;
        }

        private static String GetTimeArrive(String text)
        {
            String temp = reverseString(text);
            // After swapping, the fields run YY MM DD hh mm ss and are output as DD.MM.20YY
            // hh:mm:ss. The last two characters of the 14 are ignored.
            return temp.Substring(4, 2) + '.' + temp.Substring(2, 2) + ".20" + temp.Substring(0, 2) + ' ' +
                   temp.Substring(6, 2) + ':' + temp.Substring(8, 2) + ':' + temp.Substring(10, 2);
        }

        private static String DecodeBody(int messageLength, String body)
        {
            int lenInOctets = body.Length;
            int shitedMessageLength = body.Length / 2;
            // Each octet is two hex chars, so this is the octet count. Slack is added for
            // unpacking, because septets outnumber octets: 7 octets give 7+0+15 = 22 bytes.
            int tableLen = shitedMessageLength + shitedMessageLength / 8 + 15;
          
            byte[] buf = new byte[tableLen];

            int i = 0;
            for(; i < tableLen; i++)
            {
                buf[i] = 0;
            }

            i = 0;
            int j = 0;
            for(; j < lenInOctets; j+= 2)
            {
                    buf[i++] = Convert.ToByte(body.Substring(j, 2), 16);
            }

            // Pass i shifts every byte from index i upward left by one bit, pulling bit 7 of its
            // lower neighbour into bit 0. The inner loop runs downward so that neighbour is not
            // yet shifted. Byte k is shifted k times, and the 0x7f mask then keeps seven bits.
            i = 1;
            for (; i < tableLen; i++)
            {
                j = tableLen - 1;
                for (; j >= i; j--)
                {
                    buf[j] = (byte)(buf[j] << 1);
                    if ((buf[j - 1] & 0x80) > 0)
                    {
                        buf[j] |= 0x01;
                    }
                    else
                    {
                        buf[j] &= 0xfe;
                    }
                }
            }

            String tempBody = "";
            // messageLength counts septets. Each septet value is used directly as a character
            // code. A count above tableLen throws, which Decode catches.
            for (i = 0; i < (messageLength); i++)
            {
                tempBody += (Convert.ToChar(buf[i] & 0x7f));
            }
                   
            return tempBody;
        }

        public static SmsBody Decode(String body)
        {
            try
            {
                // The first octet gives the SMSC block length in octets; ×2 converts it to hex
                // chars. The position then skips the length byte, the block and one more octet.
                int buf = Convert.ToInt32(body.Substring(0, 2), 16) * 2;

                int position = 2 + buf + 2;

                // Sender length is in digits. +4 skips that length octet and the address-type
                // octet. An odd count is rounded up because the last digit is padded with F.
                buf = Convert.ToInt32(body.Substring(position, 2), 16);

                position += 4;

                buf += buf % 2;

                String phone = GetPhone(reverseString(body.Substring(position, buf)));

                // Skips the address digits and the next octet.
                position += buf + 2;

                int type = Convert.ToInt32(body.Substring(position, 2), 16);

                // Only a data coding value of 0 is decoded; any other value returns null.
                if (type != 0)
                {
                    return null;
                }

                position += 2;

                String timeOfArrive = GetTimeArrive(body.Substring(position, 14));
                position += 14;

                // Septet count handed to DecodeBody; the rest of the string is the packed text.
                int messageLength = Convert.ToInt32(body.Substring(position, 2), 16);
                position += 2;

                String message = DecodeBody(messageLength, body.Substring(position, body.Length - position));

                return new SmsBody() {Phone = phone, TimeOfArrived = timeOfArrive, Message = message };

            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
