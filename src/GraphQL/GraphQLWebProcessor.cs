/*
 * Sends polled device data to a GraphQL server over HTTP, after logging in for a bearer token. The
 * constructor builds the client and runs the login mutation at once, so isConnected shows whether
 * that login succeeded. Each public send method builds a mutation string and an anonymous
 * variables object and passes them to sendRequest. sendRequest adds the token once one is held,
 * runs the request, and turns both GraphQL errors and exceptions into null, which callers report
 * as false.
 */
using Newtonsoft.Json.Linq;
using SMLoggerFree.Data;
using System;
using System.Collections.Generic;

namespace SMLoggerFree.GraphQL
{
    internal class GraphQLWebProcessor
    {
        private SimpleGraphQLClient client;

        /// <summary>
        /// send request to server, returns formatted answer as a JObject
        /// </summary>
        /// <param name="query"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic sendRequest(string query, dynamic parameters)
        {
            // Headers stay null until a token has been obtained, so the login request itself goes
            // out without an authorization header.
            Dictionary<string, string> headers = null;
            if (AccessToken != "")
            {
                headers = new Dictionary<string, string>
                {
                    { "authorization", "Bearer "+ AccessToken }
                };
            }
            
            try
            {
                // Any failure inside Execute lands in the catch below, including a response body
                // that is not valid JSON.
                dynamic res = client.Execute(query, parameters, headers);

                // On the parsed JObject, dynamic access to a missing errors property reads as
                // null, so only a response that reports errors fails here, and only the first
                // error's message is written out.
                if (res.errors == null)
                {
                    return res;
                }
                Console.WriteLine("GraphQL Error: {0}", res.errors[0].message);
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("GraphQL Exception: {0}", e.Message);
                return null;
            }
        }

        string Email = "";
        string Password = "";
        string AccessToken = "";
        string Url = "https://logger-server.example/hasura/v1/graphql";
        public bool isConnected = false;

        /// <summary>
        /// Инициализация графового апи клиента
        /// </summary>
        /// <param name="Email">Email</param>
        /// <param name="Password">Пароль</param>
        /// <param name="url">Адрес сервера</param>
        public GraphQLWebProcessor(string Email, string Password, string url)
        {
            this.Email = Email;
            this.Password = Password;
            client = new SimpleGraphQLClient(url);
            // Login runs here, so a new processor already holds a token if the server accepted the
            // credentials; otherwise AccessToken stays empty and later requests carry no
            // authorization.
            isConnected = GetAccessToken();
            return;
        }

        /// <summary>
        /// Отправка данных о прибора на сервер
        /// </summary>
        /// <param name="device">Устройство - опрошенный прибор c измерениями</param>
        /// <returns>False - ошибка отправки данных</returns>
        public bool SendModBusDeviceValues(ModBusDevice device)
        {
            // On a conflict with logs_pkey only the value column is overwritten, so resending the
            // same device and parameter replaces the stored reading.
            string devicevalues_insert_query =
            @"
            mutation MyMutation($objects: [logs_insert_input!]!) {
                    insert_logs(objects: $objects, on_conflict: {constraint: logs_pkey, update_columns: value}) 
                        {
                            affected_rows
                        }
                    }";

            var parameters_insert_input = new List<object>();
            foreach (ModBusParameter parameter in device.parameters)
            {
                // One row per parameter, keyed by the device name and the parameter's start
                // address; a device with no parameters sends an empty list.
                object parametr = new
                {
                    device_id = device.name,
                    parameter_id = parameter.startAddress,
                    value = parameter.stringValue
                };
                parameters_insert_input.Add(parametr);
            }

            dynamic variables = new { objects = parameters_insert_input };

            var updateAnswer = sendRequest(devicevalues_insert_query, variables);
            if (updateAnswer != null) return true;
            else return false;
        }

        /// <summary>
        /// Отправка данных о прибора на сервер
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <returns>False - не удалось отправить данные на сервер</returns>
        public bool SendModBusDevice(ModBusDevice device)
        {
            // Upserts the device and its parameters in one nested insert; on a device_id conflict
            // the listed columns are overwritten instead of the request failing.
            string device_insert_query =
            @"
            mutation MyMutation($devices_insert_input: devices_insert_input!) {
                insert_devices_one(
                    on_conflict: {constraint: devices_device_id_unique, update_columns: [name, poll, port, speed, file, status]},
                    object: $devices_insert_input
                ) 
                {
                    id
                }
            }
            ";

            var parameters_insert_input = new List<object>();
            foreach (ModBusParameter parameter in device.parameters)
            {
                // Every parameter is sent with type FLOAT, and parameter_id is its start address,
                // the same key SendModBusDeviceValues uses for log rows.
                object parametr = new
                {
                    name = parameter.name,
                    description = parameter.description,
                    multiplier = parameter.koeff,
                    parameter_id = parameter.startAddress,
                    save_in_file = parameter.writeToFile,
                    type = "FLOAT",
                    unit = parameter.unit,
                    visible = parameter.displayDashboard
                };
                parameters_insert_input.Add(parametr);
            }

            // device_id and name both take device.name, so the name is the key the devices
            // constraint matches. Nested parameters conflict on device and parameter id, and the
            // listed columns are then updated.
            dynamic variables = new
            {
                devices_insert_input = new
                {
                    device_id = device.name,
                    name = device.name,
                    poll = device.updateInterval,
                    port = device.comPortName,
                    speed = device.boudRate,
                    file = device.logFileName,
                    status = "CONNECTED",
                    parameters = new
                    {
                        data = parameters_insert_input,
                        on_conflict = new
                        {
                            constraint = "parameters_device_id_parameter_id_unique",
                            update_columns = new string[] { "name", "description", "multiplier", "save_in_file", "unit", "visible", "type" }
                        }

                    }

                }
            };

            var updateAnswer = sendRequest(device_insert_query, variables);

            if (updateAnswer != null) return true;
            else return false;
        }

        /// <summary>
        /// Получение индентифицирующего токена со своими данными
        /// </summary>
        /// <returns></returns>
        public bool GetAccessToken()
        {
            string signInUserQuery =
                @"
                mutation 
                    Login($email: String!, $password: String!) {
                    login(email: $email, password: $password) 
                    {
                        access_token
                    }
                }";

            dynamic variables = new
            {
                email = Email,
                password = Password,
            };
            // Cleared before the call, so a failed re-login leaves the flag false even after an
            // earlier success; AccessToken keeps its old value on failure.
            isConnected = false;
            dynamic updateAnswer = sendRequest(signInUserQuery, variables);
            if (updateAnswer != null)
            {
                // The token kept here is what sendRequest puts in the authorization header of
                // later requests.
                AccessToken = updateAnswer.data["login"].access_token;
                isConnected = true;
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
