/*
 * Every backend reply arrives in this envelope: the payload sits in Object, beside the status code
 * and the error and success flags.
 */
using System;
using System.Net.Http;

namespace Application.Common.Interfaces;

public class ApiResponse<T>
{
    public int Status { get; set; }
    public int StatusCode { get; set; } 
    public T Object { get; set; }   
    public bool isError { get; set; }
    public bool isOk { get; set; }
}
