/*
 * Passes each line of standard input through DataParser.receiveData and prints the return value,
 * stopping when ReadLine gives null at end of input.
 */
using System;
using Jt705DataParser;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// 每行一次读取的十六进制文本，输出解析结果(数据未收全时输出空行)
        /// </summary>
        public static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(DataParser.receiveData(line));
            }
        }
    }
}
