/*
 * Helpers for building AliPay requests. One computes an MD5 digest of a string in a chosen
 * encoding, written as 32 lowercase hex characters. The other sorts parameter strings ordinally in
 * place before signing.
 */
using System.Security.Cryptography;

namespace SpaceBuilder.Pay.AliPay
{
	/// <summary>
	/// 一些支付宝支付过程中需要使用的方法
	/// </summary>
	public class AliPayTool
	{
		/// <summary>
		/// 对字符串进行MD5编码
		/// </summary>
		/// <remarks>字符编码由encoding参数指定</remarks>
		/// <param name="s">需要编码的字符串参数</param>
		/// <returns>MD5编码后的结果</returns>
		public static string GetMD5(string s, string encoding)
		{
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(System.Text.Encoding.GetEncoding(encoding).GetBytes(s));
            System.Text.StringBuilder builder = new System.Text.StringBuilder(32);
            //由于支付宝的给出的MD5码为小写的字母数字，所以这里输出小写的十六进制
            for (int i = 0; i < result.Length; i++)
            {
                // PadLeft keeps two digits per byte, so 0x0A gives "a" and then "0a".
                builder.Append(result[i].ToString("x").PadLeft(2, '0'));
            }

            return builder.ToString();
		}
		/// <summary>
		/// 将字符串数据按照ASCII进行排序，类似C#的PHP的ksort()方法
		/// </summary>
		/// <remarks>系统中的排序使用的规则与C#自带的CompareOrdinal方法保持一致</remarks>
		/// <param name="old">需要排序的数组</param>
		/// <returns>排序后的数组</returns>
		public static string[] SortArray(string[] old)
		{
			for (int i = 0; i < old.Length; i++)
			{
				bool move = false;
				// Each pass runs from the end down to i and moves the smallest remaining string to
				// index i. A pass with no swap means the rest is already sorted, so the loop
				// stops. The input array itself is reordered and returned.
				for (int j = old.Length - 2; j >= i; j--)
				{
					if (string.CompareOrdinal(old[j + 1], old[j]) < 0)
					{
						string temp = old[j + 1];
						old[j + 1] = old[j];
						old[j] = temp;
						move = true;
					}
				}
				if (move)
					continue;
				else
					break;
			}
			return old;
		}
	}
}
